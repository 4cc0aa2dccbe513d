/*
 * Registers the display text for the alternate skills, the Ancient Scepter upgrades, two perks and
 * two passives with R2API's LanguageAPI. Init does all the work. Most entries go through the Skill
 * helper, which turns one short key into a name token and a description token that share the
 * "PEPSIMAN_" prefix. The perk and passive entries are added directly with the full token spelled
 * out. Nothing is returned; the only effect is the entries added to LanguageAPI.
 */
using R2API;

namespace PepsimanMod.Modules
{
    public static class AltTokens
    {
        /// <summary>
        /// Adds twelve base skill pairs, four scepter pairs, two perk pairs and two passive pairs,
        /// for forty tokens in all.
        /// </summary>
        public static void Init()
        {
            // For example, Skill("CANTOSS", ...) adds PEPSIMAN_CANTOSS_NAME and
            // PEPSIMAN_CANTOSS_DESCRIPTION. The percentages and counts in these descriptions are
            // only text; nothing in this file links them to the numbers the skills actually use.
            Skill("CANTOSS", "Can Toss", "Hold to fire a fast stream of <style=cIsDamage>Pepsi cans</style> for <style=cIsDamage>140% damage</style> each. Hits build a little Fizz.");
            Skill("SLAMDUNK", "Slam Dunk", "Hop (or, in the air, simply) <style=cIsUtility>dive</style> and slam the ground for <style=cIsDamage>500% damage</style> in an area, stunning and launching enemies, then bounce back up.");
            Skill("ROUNDHOUSE", "Roundhouse Rush", "A spinning kick for <style=cIsDamage>320% damage</style> to everything around you, <style=cIsUtility>knocking enemies outward</style>.");
            Skill("CHARGE", "Shoulder Charge", "Charge forward with <style=cIsHealing>armor</style>, hitting everything in your path for <style=cIsDamage>350% damage</style> and carrying it along. Ends with a <style=cIsDamage>stunning bash</style>.");
            Skill("SHAKE", "Fizz Shake", "Spend <style=cIsUtility>5 Fizz</style> to pop a can: <style=cIsDamage>350% damage</style> to everything near you, <style=cIsUtility>knocking it back</style>, and gain <style=cIsHealing>armor</style> briefly.");
            Skill("LOB", "Lob", "Throw an exploding Pepsi can in an arc for <style=cIsDamage>400% damage</style> in an area.");
            Skill("HURDLE", "Hurdle", "Leap far forward with a short <style=cIsHealing>armor</style> window, landing in a stunning shockwave for <style=cIsDamage>300% damage</style>.");
            Skill("DODGE", "Truck Dodge", "Sidestep with brief <style=cIsHealing>invulnerability</style>. A hit that would have landed grants <style=cIsUtility>2 Fizz</style>. Holds 2 charges.");
            Skill("DRINK", "Drink Break", "Stop and drink: <style=cIsHealing>heal 30% health</style> and gain <style=cIsUtility>7 Fizz</style>, but you take more damage while you do it.");
            Skill("BARRICADE", "Vending Barricade", "Plant a row of vending machines ahead. They <style=cIsUtility>block enemies and projectiles</style> and <style=cIsHealing>heal allies</style> nearby for 7 seconds.");
            Skill("RUSH", "Pepsi Rush", "Spend <style=cIsUtility>all Fizz</style> for a power-up: <style=cIsDamage>+40% damage</style>, <style=cIsDamage>+40% attack speed</style>, <style=cIsUtility>+30% movement speed</style> and heavy <style=cIsHealing>armor</style> (+60). Lasts longer with more Fizz.");
            Skill("TRUCK", "Pepsi Truck", "Call a delivery truck down the lane in front of you. It runs over everything for <style=cIsDamage>800% damage</style> (more with Fizz) and launches it.");

            // This rich-text colour label is put in front of each of the four scepter
            // descriptions, so they all start with the same coloured heading.
            string scep = "<color=#d299ff>Ancient Scepter:</color> ";
            // Scepter keys use the same helper, so this line produces
            // PEPSIMAN_SCEPTER_MACHINE_NAME and PEPSIMAN_SCEPTER_MACHINE_DESCRIPTION.
            Skill("SCEPTER_MACHINE", "Vending Apocalypse", scep + "Calls <style=cIsDamage>two machines</style> onto the same spot: the second, <style=cIsDamage>35% larger and stronger</style>, lands about a second after the first. Each can pair drops <style=cIsHealing>4 cans</style>, and cans left uncollected <style=cIsDamage>explode</style> when they expire. Hitting a <style=cIsDamage>champion or boss</style> gives every Pepsiman a burst of <style=cIsUtility>Fizz</style>. Shorter cooldown.");
            Skill("SCEPTER_BARRICADE", "Fortified Dispenser", scep + "A wider, longer-lasting dispenser that <style=cIsDamage>fires cans at nearby enemies</style>, heals allies <style=cIsHealing>5% health per second</style>, grants <style=cIsHealing>barrier</style>, and blocks projectiles over a bigger area.");
            Skill("SCEPTER_RUSH", "Pepsi Overdrive", scep + "<style=cIsUtility>Fizz is not consumed</style>: it drains slowly while Overdrive lasts, and more Fizz means a longer Overdrive. <style=cIsDamage>+65% damage</style>, <style=cIsDamage>+65% attack speed</style>, <style=cIsUtility>+30% movement speed</style> and heavy <style=cIsHealing>armor</style>, then a moment of <style=cIsHealing>invulnerability</style> when it ends.");
            Skill("SCEPTER_TRUCK", "Pepsi Convoy", scep + "Calls <style=cIsDamage>three trucks</style> in a fan down the lane, with more damage per Fizz and a <style=cIsUtility>stronger launch</style>. Enemies they hit are left covered in <style=cIsDamage>sticky soda</style>: <style=cIsDamage>+20% damage taken</style> and <style=cIsUtility>25% slower</style>.");

            // Perk tokens skip the Skill helper but follow the same PEPSIMAN_<key>_NAME /
            // _DESCRIPTION pattern. Skill("PERK_ALLIN", ...) would produce exactly the same two
            // keys.
            LanguageAPI.Add("PEPSIMAN_PERK_ALLIN_NAME", "All In");
            LanguageAPI.Add("PEPSIMAN_PERK_ALLIN_DESCRIPTION",
                "Go big or go flat. Each Fizz stack gives <style=cIsDamage>+2.5% damage</style> (up to +37.5%), but Fizz gives <style=cIsHealing>half the armor</style> and getting hit costs <style=cIsHealth>50% more Fizz</style>.");
            LanguageAPI.Add("PEPSIMAN_PERK_HITRUN_NAME", "Hit & Run");
            LanguageAPI.Add("PEPSIMAN_PERK_HITRUN_DESCRIPTION",
                "Land a melee hit to get <style=cIsUtility>Swagger</style> for 1.5s: <style=cIsUtility>+30% movement speed</style> and <style=cIsUtility>Utility cooldown is halved</style>. Hit in, slide out. You deal <style=cIsDamage>15% less damage</style> and gain <style=cIsHealth>40% less barrier</style> from hits.");

            // Passive tokens are added the same way as the perk tokens, with the full key written
            // out.
            LanguageAPI.Add("PEPSIMAN_PASSIVE_COLLECTOR_NAME", "Can Collector");
            LanguageAPI.Add("PEPSIMAN_PASSIVE_COLLECTOR_DESCRIPTION",
                "Pepsiman is <style=cIsUtility>always sprinting</style>. Defeated enemies have a <style=cIsHealing>20% chance to drop a healing can</style>. Fizz no longer gives armor.");
            LanguageAPI.Add("PEPSIMAN_PASSIVE_HURDLER_NAME", "Hurdler");
            LanguageAPI.Add("PEPSIMAN_PASSIVE_HURDLER_DESCRIPTION",
                "Pepsiman is <style=cIsUtility>always sprinting</style>. <style=cIsUtility>Jump higher</style>. Melee hits build Fizz 25% slower.");
        }

        /// <summary>
        /// Builds both token keys by putting the key between "PEPSIMAN_" and "_NAME" or
        /// "_DESCRIPTION". The key is used exactly as given, so a changed key must match whatever
        /// looks the tokens up.
        /// </summary>
        private static void Skill(string key, string name, string description)
        {
            LanguageAPI.Add("PEPSIMAN_" + key + "_NAME", name);
            LanguageAPI.Add("PEPSIMAN_" + key + "_DESCRIPTION", description);
        }
    }
}
