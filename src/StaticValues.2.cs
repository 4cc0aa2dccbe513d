/*
 * Tuning numbers and colours shared by the Pepsiman states and hooks, grouped by mechanic. Damage
 * entries are coefficients that the states pass on or multiply by the damage stat, not flat
 * damage.
 */
using UnityEngine;

namespace PepsimanMod
{
    public static class StaticValues
    {
        public static readonly Color pepsiBlue = new Color(0f, 0.32f, 0.78f);
        public static readonly Color pepsiRed = new Color(0.86f, 0.10f, 0.15f);

        // fizz
        public const int maxFizz = 15;
        public const float fizzDecayGrace = 2f;
        public const float fizzDecayInterval = 0.2f;
        /// <summary>
        /// At the 15-stack cap this gives +0.405 move speed, and the next line gives +22.5 armor.
        /// </summary>
        public const float moveSpeedPerFizz = 0.027f;
        public const float armorPerFizz = 1.5f;
        /// <summary>
        /// A normal hit removes a third of the Fizz; an armored hit removes one stack instead.
        /// </summary>
        public const float fizzLostOnHit = 1f / 3f;
        public const int fizzLostOnArmoredHit = 1;
        public const float multiTargetFalloff = 0.6f;
        public const float multiTargetFloor = 0.2f;

        // barrier
        public const float barrierPerHit = 0.025f;
        public const float barrierSwingCap = 0.08f;
        public const float slideBarrierCap = 0.12f;

        // melee
        public const float carryLead = 1.05f;
        public const float carryDuration = 0.35f;
        public const float airHoldDuration = 0.3f;
        /// <summary>
        /// Flat armor added while the armored buff is up.
        /// </summary>
        public const float armorWindowBuff = 200f;

        // punch / kick
        public const float punchDamage = 2.5f;
        public const float kickDamage = 3.2f;
        public const float punchBaseDuration = 0.5f;
        public const float comboCooldown = 0.35f;
        public const float punchLunge = 0.7f;
        public const float kickLunge = 1.1f;
        /// <summary>
        /// Metres of extra lunge per m/s of horizontal speed.
        /// </summary>
        public const float lungeSpeedScale = 0.015f;

        // uppercut
        public const float uppercutDamage = 4f;
        public const float uppercutLaunch = 14f;
        public const float uppercutEnemyLaunch = 14f;
        public const int uppercutStocks = 2;
        public const float uppercutRecharge = 4f;


        // can shot
        public const float canShotDamage = 3f;
        public const float canShotSpeed = 90f;
        public const float canShotRange = 80f;
        public const float canShotFizz = 2f;
        /// <summary>
        /// Integer division: 0–4 stacks give 1 pair, 5–9 give 2, 10–14 give 3, and 15 gives 4.
        /// </summary>
        public static int CanPairs(int fizzStacks) { return 1 + fizzStacks / 5; }

        // slide
        public const float slideDamage = 2.5f;
        public const float slideDuration = 0.7f;
        public const float slideCooldown = 5f;


        // pepsi machine / can
        public const float machineMinDamage = 6f;
        public const float machineMaxDamage = 15f;
        /// <summary>
        /// Also the radius of the placement ring drawn while aiming.
        /// </summary>
        public const float machineRadius = 11f;
        public const float machineCooldown = 20f;
        public const float canHealFraction = 0.06f;
        public const float machineLifetime = 6f;
        public const float canLifetime = 25f;
    }
}
