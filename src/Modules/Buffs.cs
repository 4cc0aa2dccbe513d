/*
 * Init builds every buff the mod uses as a BuffDef ScriptableObject through Add, which fills in
 * the common fields and appends it to buffDefs. The public static fields keep the same objects so
 * other code can read their buffIndex, as DevCommands does with fizz. Init has to run before
 * ContentPacks.LoadStaticContentAsync copies buffDefs, or the content pack gets no buffs.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Buffs
    {
        internal static List<BuffDef> buffDefs = new List<BuffDef>();

        // stacks 1-15.
        public static BuffDef fizz;
        public static BuffDef armored;
        public static BuffDef airHold;
        public static BuffDef dodging;
        public static BuffDef drinking;
        public static BuffDef pepsiRush;

        public static void Init()
        {
            // Only fizz can stack. Fizz, pepsiRush, overdrive, stickySoda and swagger are visible
            // with generated icons, while the rest are hidden and have no icon.
            fizz = Add("PepsimanFizz", StaticValues.pepsiBlue, true, false,
                Art.MakeSprite(StaticValues.pepsiBlue, Color.white));
            armored = Add("PepsimanArmored", Color.white, false, true, null);
            dodging = Add("PepsimanDodging", Color.white, false, true, null);
            drinking = Add("PepsimanDrinking", Color.white, false, true, null);
            pepsiRush = Add("PepsimanRush", StaticValues.pepsiRed, false, false,
                Art.MakeSprite(StaticValues.pepsiRed, Color.white));
            airHold = Add("PepsimanAirHold", Color.white, false, true, null);
            comboCooldown = Add("PepsimanComboCooldown", Color.white, false, true, null);
            overdrive = Add("PepsimanOverdrive", StaticValues.pepsiRed, false, false,
                Art.MakeSprite(StaticValues.pepsiRed, Color.yellow));
            stickySoda = Add("PepsimanStickySoda", StaticValues.pepsiBlue, false, false,
                Art.MakeSprite(StaticValues.pepsiBlue, Color.white));
            // Add always sets isDebuff to false, so this flag has to be set after the Add call
            // returns.
            stickySoda.isDebuff = true;
            swagger = Add("PepsimanSwagger", StaticValues.pepsiRed, false, false,
                Art.MakeSprite(StaticValues.pepsiRed, Color.white));
        }

        public static BuffDef comboCooldown;

        public static BuffDef overdrive;

        // the only debuff of the set.
        public static BuffDef stickySoda;

        public static BuffDef swagger;

        /// <summary>
        /// Buffs are appended in call order, so buffDefs ends up in the same order in which Init
        /// creates them.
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
