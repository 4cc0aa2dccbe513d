/*
 * Fixed tuning numbers for Fizz, barrier, carry and each skill, read by the states and hooks.
 * FizzArmorPerStack and CanPairs work out values from a level or a stack count, and
 * FizzArmorPerStack also reads a config field from the plugin.
 */
using UnityEngine;

namespace PepsimanMod
{
    public static class StaticValues
    {
        /// <summary>
        /// The machine state divides by this to turn Fizz into a 0..1 damage fraction.
        /// </summary>
        public const int maxFizz = 15;
        public const float fizzDecayGrace = 2f;
        public const float fizzDecayInterval = 0.2f;

        public const float armorPerFizz = 2f;

        // "Fizz Sickness": taking damage wipes about a third of the Fizz, so
        // higher stacks are strategic to gain but risky to hold.
        public const float fizzLostOnHit = 1f / 3f;
        public const int fizzLostOnArmoredHit = 1;
        public const float multiTargetFalloff = 0.6f;
        public const float multiTargetFloor = 0.2f;

        public const float barrierPerHit = 0.025f;
        public const float barrierSwingCap = 0.08f;                     // max barrier a single swing can grant
        public const float slideBarrierCap = 0.12f;

        public const float carryLead = 1.05f;
        public const float carryDuration = 0.35f;                       // seconds a hit pins the enemy

        /// <summary>
        /// At level 1 or below this is exactly 2. At level 6 with the default 0.08 it is 2.4.
        /// </summary>
        public static float FizzArmorPerStack(float level)              // base 2 per stack, scalable per level
        {
            return armorPerFizz + PepsimanPlugin.FizzArmorPerLevel * UnityEngine.Mathf.Max(0f, level - 1f);
        }

        public const float airHoldDuration = 0.3f;                      // attacks hold you up
        /// <summary>
        /// Flat armor added while the armored buff is active.
        /// </summary>
        public const float armorWindowBuff = 200f;

        public static readonly Color pepsiBlue = new Color(0f, 0.32f, 0.78f);
        public static readonly Color pepsiRed = new Color(0.86f, 0.1f, 0.15f);

        public const float punchDamage = 2.5f;
        public const float kickDamage = 3.2f;
        public const float punchBaseDuration = 0.5f;

        public const float comboCooldown = 0.35f;

        public const float uppercutDamage = 4f;
        public const float uppercutLaunch = 14f;
        public const float uppercutEnemyLaunch = 14f;
        /// <summary>
        /// Integer division: 4 stacks give 1 pair, 5 give 2 and 15 give 4.
        /// </summary>
        public static int CanPairs(int fizzStacks) => 1 + fizzStacks / 5;  // 1 + 1 per 5 Fizz

        public const float uppercutMaxLaunch = 24f;
        public const int uppercutStocks = 2;
        public const float uppercutRecharge = 4f;

        public const float canShotDamage = 3f;
        public const float canShotSpeed = 90f;
        public const float canShotRange = 80f;
        public const float canShotFizz = 2f;

        public const float slideDamage = 2.5f;
        public const float slideDuration = 0.7f;
        public const float slideCooldown = 5f;

        /// <summary>
        /// The machine state blends between these two by its Fizz fraction, then multiplies by the
        /// damage stat.
        /// </summary>
        public const float machineMinDamage = 6f;                       // at 0 Fizz
        public const float machineMaxDamage = 15f;                      // at 15 Fizz
        public const float machineRadius = 11f;
        public const float machineCooldown = 20f;
        public const float canHealFraction = 0.06f;
        public const float machineLifetime = 6f;
        public const float canLifetime = 25f;
    }
}
