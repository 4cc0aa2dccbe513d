/*
 * Registers the display text for the alternative skills and passives with R2API's language table.
 * Init is the only entry point: each skill goes through the Skill helper, which turns a short key
 * into a pair of name and description tokens under the PEPSIMAN_ prefix. The two passives are
 * added directly with their full token keys. Inline style tags in the descriptions colour the
 * damage, utility and healing terms.
 */
namespace PepsimanMod.Modules
{
    /// <summary>Names and descriptions for the alternative skills and passives.</summary>
    public static class AltTokens
    {
        /// <summary>
        /// Registers all tokens in one pass. For example, the "CANTOSS" entry becomes
        /// PEPSIMAN_CANTOSS_NAME = "Can Toss" and PEPSIMAN_CANTOSS_DESCRIPTION = the text that
        /// follows it.
        /// </summary>
        public static void Init()
        {
            // The percentages and counts in these descriptions are plain text. Nothing here reads
            // them from the skill code, so they must be edited by hand whenever a skill's values
            // change.
            Skill("CANTOSS",    "Can Toss",        "Hold to fire a fast stream of <style=cIsDamage>Pepsi cans</style> for <style=cIsDamage>160% damage</style> each. Hits build a little Fizz.");
            Skill("SLAMDUNK",   "Slam Dunk",       "Hop (or, in the air, simply) <style=cIsUtility>dive</style> and slam the ground for <style=cIsDamage>500% damage</style> in an area, stunning and launching enemies, then bounce back up.");
            Skill("ROUNDHOUSE", "Roundhouse Rush",  "A spinning kick for <style=cIsDamage>340% damage</style> to everything around you, <style=cIsUtility>knocking enemies outward</style>.");
            Skill("CHARGE",     "Shoulder Charge",  "Charge forward with <style=cIsHealing>armor</style>, hitting everything in your path for <style=cIsDamage>350% damage</style> and carrying it along. Ends with a <style=cIsDamage>stunning bash</style>.");

            Skill("SHAKE",    "Fizz Shake",      "Spend <style=cIsUtility>5 Fizz</style> to pop a can: <style=cIsDamage>300% damage</style> to everything near you, <style=cIsUtility>knocking it back</style>, and gain <style=cIsHealing>armor</style> briefly.");
            Skill("LOB",      "Lob",             "Throw an exploding Pepsi can in an arc for <style=cIsDamage>400% damage</style> in an area.");
            Skill("HURDLE",   "Hurdle",          "Leap far forward with a short <style=cIsHealing>armor</style> window, landing in a stunning shockwave for <style=cIsDamage>300% damage</style>.");
            Skill("DODGE",    "Truck Dodge",     "Sidestep with brief <style=cIsHealing>invulnerability</style>. A hit that would have landed grants <style=cIsUtility>2 Fizz</style>. Holds 2 charges.");
            Skill("DRINK",    "Drink Break",     "Stop and drink: <style=cIsHealing>heal 30% health</style> and gain <style=cIsUtility>7 Fizz</style>, but you take more damage while you do it.");
            Skill("BARRICADE", "Vending Barricade", "Plant a row of vending machines ahead. They <style=cIsUtility>block enemies and projectiles</style> and <style=cIsHealing>heal allies</style> nearby for 7 seconds.");
            Skill("RUSH",     "Pepsi Rush",      "Spend <style=cIsUtility>all Fizz</style> for a power-up: <style=cIsDamage>+40% damage</style>, <style=cIsDamage>+40% attack speed</style>, <style=cIsUtility>+30% movement speed</style> and heavy <style=cIsHealing>armor</style>. Lasts longer with more Fizz.");
            Skill("TRUCK",    "Pepsi Truck",     "Call a delivery truck down the lane in front of you. It runs over everything for <style=cIsDamage>800% damage</style> (more with Fizz) and launches it.");

            // Passive keys are written out in full, but they still follow the same
            // PEPSIMAN_<KEY>_NAME / _DESCRIPTION pattern that Skill builds.
            R2API.LanguageAPI.Add("PEPSIMAN_PASSIVE_COLLECTOR_NAME", "Can Collector");
            R2API.LanguageAPI.Add("PEPSIMAN_PASSIVE_COLLECTOR_DESCRIPTION",
                "Pepsiman is <style=cIsUtility>always sprinting</style>. Defeated enemies have a <style=cIsHealing>20% chance to drop a healing can</style>. Fizz no longer gives armor.");
            R2API.LanguageAPI.Add("PEPSIMAN_PASSIVE_HURDLER_NAME", "Hurdler");
            R2API.LanguageAPI.Add("PEPSIMAN_PASSIVE_HURDLER_DESCRIPTION",
                "Pepsiman is <style=cIsUtility>always sprinting</style>. <style=cIsUtility>Jump higher</style>. Melee hits build Fizz 25% slower.");
        }

        /// <summary>
        /// The key must be the bare upper-case fragment without the PEPSIMAN_ prefix or the suffix,
        /// because this method adds both. Passing "PEPSIMAN_LOB" would register
        /// PEPSIMAN_PEPSIMAN_LOB_NAME.
        /// </summary>
        private static void Skill(string key, string name, string description)
        {
            R2API.LanguageAPI.Add("PEPSIMAN_" + key + "_NAME", name);
            R2API.LanguageAPI.Add("PEPSIMAN_" + key + "_DESCRIPTION", description);
        }
    }
}
