/*
 * Holds the numbers for the alternate skills, passives and perks as compile-time constants, one
 * skill per declaration, with costs, stock counts and fizz amounts split out as int constants.
 * Const values are copied into the code that uses them, so a change here only takes effect once
 * that code is rebuilt.
 */
namespace PepsimanMod.Modules
{
    //Tuning numbers for the alternate skills and passives, kept in one place.
    public static class AltValues
    {
        public const float canTossDamage = 1.4f, canTossDuration = 0.32f, canTossSpeed = 75f,
            canTossFizz = 0.5f;
        public const float slamDamage = 5f, slamRadius = 6.5f, slamRiseSpeed = 15f,
            slamRiseTime = 0.22f, slamMaxRiseSpeed = 24f, slamDiveSpeed = 42f, slamBounce = 17f,
            slamCooldown = 4f;
        public const float roundhouseDamage = 3.2f, roundhouseDuration = 0.6f,
            roundhouseRadius = 4f, roundhouseKnockback = 1800f;
        public const float chargeDamage = 3.5f, chargeDuration = 0.5f, chargeBashDamage = 2f,
            chargeCooldown = 6f;
        /// <summary>
        /// An int rather than a float, so it stays a whole number; the shake's float numbers are
        /// declared separately.
        /// </summary>
        public const int shakeCost = 5;
        public const float shakeDamage = 3.5f, shakeRadius = 9f, shakeKnockback = 2200f, shakeCooldown = 3f;
        public const float lobDamage = 4f, lobSpeed = 38f, lobRadius = 7f, lobCooldown = 4f;
        public const float hurdleUp = 17f, hurdleDamage = 3f, hurdleRadius = 6f, hurdleCooldown = 6f;
        public const float dodgeDuration = 0.35f, dodgeSpeed = 24f,
            dodgeInvulnerable = 0.45f, dodgeFizz = 2f, dodgeCooldown = 4f;
        /// <summary>
        /// Kept as its own int constant because a stock count is whole, apart from the dodge's
        /// float timings.
        /// </summary>
        public const int dodgeStocks = 2;
        public const float drinkDuration = 1.5f, drinkHeal = 0.3f;
        /// <summary>
        /// A whole-number fizz amount, split from the drink's float numbers on either side of it.
        /// </summary>
        public const int drinkFizz = 7;
        public const float drinkArmorPenalty = 30f, drinkCooldown = 14f;
        public const float barricadeLifetime = 7f, barricadeHealPerSecond = 0.03f,
            barricadeHealRadius = 9f, barricadeCooldown = 18f, barricadeRange = 6f;
        public const float rushBaseDuration = 3f, rushPerFizz = 0.4f,
            rushDamage = 0.4f, rushAttackSpeed = 0.4f, rushMoveSpeed = 0.3f, rushArmor = 60f,
            rushCooldown = 28f;
        public const float truckSpeed = 42f, truckLifetime = 2.2f, truckDamage = 8f,
            truckDamagePerFizz = 0.3f, truckRadius = 3.2f,
            truckCooldown = 30f;

        //Passive and perk numbers.
        public const float collectorDropChance = 0.2f;
        /// <summary>
        /// Zero, so any amount multiplied by it comes out as zero.
        /// </summary>
        public const float collectorFizzArmorScale = 0f;
        public const float hurdlerJumpPower = 0.15f, hurdlerFizzGainScale = 0.75f;
        public const float allInDamagePerFizz = 0.025f, allInArmorScale = 0.5f, allInFizzLossScale = 1.5f;
        public const float swaggerDuration = 1.5f, swaggerMoveSpeed = 0.3f, swaggerUtilityCooldown = 0.5f;
        /// <summary>
        /// The only negative damage figure in this class.
        /// </summary>
        public const float hitRunDamage = -0.15f, hitRunBarrierScale = 0.6f;
    }
}
