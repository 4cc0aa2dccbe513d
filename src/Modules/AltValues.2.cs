/*
 * Holds the kit's tuning numbers as compile-time constants, grouped by ability from Can Toss
 * through the Can Collector and Hurdler passives. The class has no state and no methods, so
 * nothing here depends on call order. Because every member is const, its value is copied into the
 * code that reads it when that code is compiled, and a change takes effect only once that code is
 * rebuilt.
 */
namespace PepsimanMod.Modules
{
    // One table for the kit's numbers.
    public static class AltValues
    {
        // Can Toss
        public const float canTossDamage = 1.6f;
        public const float canTossDuration = 0.32f;
        public const float canTossSpeed = 75f;
        public const float canTossFizz = 0.5f;

        // Ground Slam
        public const float slamDamage = 5f;
        public const float slamRadius = 6.5f;
        public const float slamRiseSpeed = 15f;
        public const float slamRiseTime = 0.22f;
        public const float slamDiveSpeed = 42f;
        public const float slamBounce = 17f;
        public const float slamCooldown = 4f;

        // Roundhouse
        public const float roundhouseDamage = 3.4f;
        public const float roundhouseDuration = 0.6f;
        public const float roundhouseRadius = 4.6f;
        public const float roundhouseKnockback = 1800f;

        // Charge
        public const float chargeDamage = 3.5f;
        public const float chargeDuration = 0.5f;
        public const float chargeBashDamage = 2f;
        public const float chargeCooldown = 6f;

        // Shake
        public const int shakeCost = 5;
        /// <summary>
        /// shakeCost above is an int, unlike the float values around it, so C# turns it into a
        /// float when it is mixed with them.
        /// </summary>
        public const float shakeDamage = 3f;
        public const float shakeRadius = 9f;
        public const float shakeKnockback = 2200f;
        public const float shakeCooldown = 3f;

        // Can Lob
        public const float lobDamage = 4f;
        public const float lobSpeed = 38f;
        public const float lobRadius = 7f;
        public const float lobCooldown = 3f;

        // Hurdle
        public const float hurdleUp = 17f;
        public const float hurdleDamage = 3f;
        public const float hurdleRadius = 6f;
        public const float hurdleCooldown = 6f;

        // Dodge
        public const float dodgeDuration = 0.35f;
        public const float dodgeSpeed = 24f;
        /// <summary>
        /// At 0.45 this is 0.1 larger than dodgeDuration's 0.35 just above.
        /// </summary>
        public const float dodgeInvulnerable = 0.45f;
        public const float dodgeFizz = 2f;
        public const float dodgeCooldown = 4f;
        /// <summary>
        /// An int, like shakeCost and drinkFizz, where the other dodge numbers are floats.
        /// </summary>
        public const int dodgeStocks = 2;

        // Drink Cola
        public const float drinkDuration = 1.5f;
        public const float drinkHeal = 0.3f;
        /// <summary>
        /// drinkFizz is an int while canTossFizz and dodgeFizz are floats, so dividing it by
        /// another int drops the fraction.
        /// </summary>
        public const int drinkFizz = 7;
        public const float drinkArmorPenalty = 30f;
        public const float drinkCooldown = 14f;

        // Barricade
        public const float barricadeLifetime = 7f;
        public const float barricadeHealPerSecond = 0.03f;
        public const float barricadeHealRadius = 9f;
        public const float barricadeCooldown = 18f;
        public const float barricadeRange = 6f;

        // Rush
        public const float rushBaseDuration = 3f;
        public const float rushPerFizz = 0.4f;
        public const float rushDamage = 0.4f;
        public const float rushAttackSpeed = 0.4f;
        public const float rushMoveSpeed = 0.3f;
        public const float rushArmor = 80f;
        public const float rushCooldown = 28f;

        // Truck
        public const float truckSpeed = 42f;
        public const float truckLifetime = 2.2f;
        public const float truckDamage = 8f;
        public const float truckDamagePerFizz = 0.3f;
        public const float truckRadius = 3.2f;
        public const float truckCooldown = 30f;

        // Can Collector
        public const float collectorDropChance = 0.2f;
        /// <summary>
        /// Set to 0, so any product with this scale is also 0.
        /// </summary>
        public const float collectorFizzArmorScale = 0f;

        // Hurdler
        public const float hurdlerJumpPower = 0.15f;
        public const float hurdlerFizzGainScale = 0.75f;
    }
}
