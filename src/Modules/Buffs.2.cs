/*
 * Creates the survivor's buff definitions at startup and collects them in a shared list that
 * ContentPacks registers with the game. Each public field keeps a handle so other code can apply
 * or test a buff.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Buffs
    {
        /// <summary>
        /// ContentPacks reads this list, so Init must have run before the game loads static
        /// content; if it has not, the list is empty and no buffs are registered.
        /// </summary>
        internal static List<BuffDef> buffDefs = new List<BuffDef>();

        public static BuffDef fizz;
        public static BuffDef armored;
        public static BuffDef airHold;
        public static BuffDef dodging;
        public static BuffDef drinking;
        public static BuffDef pepsiRush;
        public static BuffDef comboCooldown;

        public static void Init()
        {
            // Only this buff stacks. It and the rush buff are the two visible ones, each with a
            // sprite generated in its own color; the rest are hidden and have no icon.
            fizz = Add("PepsimanFizz", StaticValues.pepsiBlue, true, false, Art.MakeSprite(StaticValues.pepsiBlue, Color.white));
            armored = Add("PepsimanArmored", Color.white, false, true, null);
            dodging = Add("PepsimanDodging", Color.white, false, true, null);
            drinking = Add("PepsimanDrinking", Color.white, false, true, null);
            pepsiRush = Add("PepsimanRush", StaticValues.pepsiRed, false, false, Art.MakeSprite(StaticValues.pepsiRed, Color.white));
            airHold = Add("PepsimanAirHold", Color.white, false, true, null);
            comboCooldown = Add("PepsimanComboCooldown", Color.white, false, true, null);
        }

        /// <summary>
        /// Every buff made here is flagged as not a debuff. Each call appends to buffDefs before
        /// returning, so two calls with one name register two entries.
        /// </summary>
        private static BuffDef Add(string name, Color color, bool canStack, bool hidden, Sprite icon)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isHidden = hidden;
            buff.isDebuff = false;
            buff.iconSprite = icon;
            buffDefs.Add(buff);
            return buff;
        }
    }
}
