/*
 * Registers the English text for every PEPSIMAN_ language token through R2API's LanguageAPI. The
 * keys must match the tokens built elsewhere: Skills.Create appends "_NAME" and "_DESCRIPTION" to
 * tokens such as "PEPSIMAN_PRIMARY", and Survivors.Register uses "PEPSIMAN_NAME",
 * "PEPSIMAN_DESCRIPTION" and the two OUTRO tokens.
 */
using R2API;

namespace PepsimanMod.Modules
{
    public static class Tokens
    {
        public static void Init()
        {
            // Shared prefix; for example, p + "PRIMARY_NAME" gives "PEPSIMAN_PRIMARY_NAME", the
            // token Create builds for the primary skill.
            string p = "PEPSIMAN_";

            Add(p + "NAME", "Pepsiman");
            Add(p + "BODY_NAME", "Pepsiman");
            Add(p + "BODY_SUBTITLE", "Hero of the Carbonated");

            // The style tags inside the strings are the game's rich text markup and show as
            // colours in game.
            Add(p + "DESCRIPTION",
                "Pepsiman never stops running. He fights in melee, and every hit builds <style=cIsUtility>Fizz</style>, which makes him faster and tougher." +
                "\n\n< ! > Punches and kicks lunge forward and carry enemies along at your speed, so keep moving." +
                "\n< ! > Uppercut launches you and enemies into the air. Chain it with air punches to juggle." +
                "\n< ! > Slide in to close gaps, then spend your Fizz on the Pepsi Machine when it counts.");

            Add(p + "SKIN_DEFAULT", "Default");

            Add(p + "OUTRO_FLAVOR", "..and so he left, running, the can still cold in his hand.");
            Add(p + "OUTRO_FAILURE", "..and so he stopped. Just for a moment.");

            Add(p + "PASSIVE_NAME", "Never Stops");
            // The numbers here (15 stacks, 2.7%, 1.5 armor) are literal text and are not read from
            // any stat, so they must be changed by hand along with the gameplay values.
            Add(p + "PASSIVE_DESCRIPTION", "Pepsiman is <style=cIsUtility>always sprinting</style>. Landing hits builds <style=cIsUtility>Fizz</style> (max 15): each stack gives <style=cIsUtility>+2.7% movement speed</style> and <style=cIsHealing>+1.5 armor</style>. Fizz is only lost when you take damage.");

            Add(p + "PRIMARY_NAME", "Punch / Kick");
            Add(p + "PRIMARY_DESCRIPTION", "Lunge forward with a <style=cIsDamage>punch, punch, kick</style> combo for <style=cIsDamage>280%</style> / <style=cIsDamage>360%</style> damage. Hits <style=cIsUtility>carry enemies along</style> at your speed, hold you in the air, and grant a little <style=cIsHealing>barrier</style>.");

            Add(p + "SECONDARY_NAME", "Uppercut");
            // The "2 charges" wording is fixed text, while the real stock comes from
            // StaticValues.uppercutStocks in Skills.Init.
            Add(p + "SECONDARY_DESCRIPTION", "Launch yourself and every enemy hit <style=cIsUtility>upward</style> for <style=cIsDamage>400% damage</style>. Holds <style=cIsUtility>2 charges</style>. Getting hit by a <style=cIsUtility>ranged attack</style> while you Uppercut throws a piercing <style=cIsDamage>Pepsi can</style> at your crosshair (limited per second).");

            Add(p + "UTILITY_NAME", "Slide");
            Add(p + "UTILITY_DESCRIPTION", "Slide forward, gaining <style=cIsHealing>heavy armor</style> and hitting everything you pass for <style=cIsDamage>180% damage</style>, carrying them along.");

            Add(p + "SPECIAL_NAME", "Pepsi Machine");
            Add(p + "SPECIAL_DESCRIPTION", "Drop a vending machine for <style=cIsDamage>600%-1500% damage</style>. <style=cIsUtility>Consumes all Fizz</style>: more Fizz means more damage and more cans. Drops <style=cIsHealing>healing Pepsi cans</style> for each player: more Fizz, more cans.");
        }

        /// <summary>
        /// Single point through which every key and value is passed to LanguageAPI.
        /// </summary>
        private static void Add(string key, string value)
        {
            LanguageAPI.Add(key, value);
        }
    }
}
