/*
 * Registers English text through LanguageAPI for the survivor, skill, passive and outro tokens
 * under the PEPSIMAN_ prefix. Keys are built from a shared prefix string. For example, the prefix
 * plus PRIMARY_NAME gives PEPSIMAN_PRIMARY_NAME, the same key Skills.Create derives from the
 * PEPSIMAN_PRIMARY token. Rival and Original skin names are registered by Survivors.MakeSkin
 * instead.
 */
using R2API;

namespace PepsimanMod.Modules
{
    public static class Tokens
    {
        public static void Init()
        {
            string p = "PEPSIMAN_";
            Add(p + "NAME", "Pepsiman");
            Add(p + "BODY_NAME", "Pepsiman");
            Add(p + "BODY_SUBTITLE", "Hero of the Carbonated");
            // Descriptions are rich text: style tags such as cIsUtility and cIsDamage pick game
            // text styles, and each \n\n inserts a blank line between paragraphs.
            Add(p + "DESCRIPTION", "Pepsiman never stops running. He fights in melee, and every hit builds <style=cIsUtility>Fizz</style>, which makes him tougher.\n\n< ! > Punches and kicks never slow or push you: you keep running while they carry enemies along at your speed.\n< ! > Uppercut launches you and enemies into the air. Chain it with air punches to juggle.\n< ! > Slide in to close gaps, then spend your Fizz on the Pepsi Machine when it counts.");
            // MakeSkin also adds PEPSIMAN_SKIN_DEFAULT with the same text, Default, when it builds
            // the default display skin.
            Add(p + "SKIN_DEFAULT", "Default");
            Add(p + "OUTRO_FLAVOR", "..and so he left, running, the can still cold in his hand.");
            Add(p + "OUTRO_FAILURE", "..and so he stopped. Just for a moment.");

            // The figures in this text are display text only. Nothing in this file ties them to
            // the values the skills and passive actually use.
            Add(p + "PASSIVE_NAME", "Never Stops");
            Add(p + "PASSIVE_DESCRIPTION", "Pepsiman is <style=cIsUtility>always sprinting</style>. Landing hits builds <style=cIsUtility>Fizz</style> (max 15): each stack gives <style=cIsHealing>+2 armor</style> (+0.08 per level; the default All In perk halves this; Fizz never changes your movement speed). Getting hit costs Fizz at most twice a second. Fizz is only lost when you take damage.");

            Add(p + "PRIMARY_NAME", "Punch / Kick");
            Add(p + "PRIMARY_DESCRIPTION", "Throw a <style=cIsDamage>punch, punch, kick</style> combo for <style=cIsDamage>250%</style> / <style=cIsDamage>320%</style> damage without breaking stride. Hits <style=cIsUtility>carry enemies along</style> at your speed, hold you in the air, and grant a little <style=cIsHealing>barrier</style>. Swings <style=cIsUtility>parry</style> enemy projectiles and reach airborne enemies.");

            Add(p + "SECONDARY_NAME", "Uppercut");
            Add(p + "SECONDARY_DESCRIPTION", "Launch yourself and every enemy hit <style=cIsUtility>upward</style> (and up to a <style=cIsUtility>flying enemy</style> nearby) for <style=cIsDamage>400% damage</style>. Holds <style=cIsUtility>2 charges</style>. Getting hit by a <style=cIsUtility>ranged attack</style> while you Uppercut throws a piercing <style=cIsDamage>Pepsi can</style> at your crosshair (limited per second).");

            Add(p + "UTILITY_NAME", "Slide");
            Add(p + "UTILITY_DESCRIPTION", "Slide forward, gaining <style=cIsHealing>heavy armor</style> and hitting everything you pass for <style=cIsDamage>250% damage</style>, carrying them along.");

            Add(p + "SPECIAL_NAME", "Pepsi Machine");
            Add(p + "SPECIAL_DESCRIPTION", "Drop a vending machine for <style=cIsDamage>600%-1500% damage</style>. <style=cIsUtility>Consumes all Fizz</style>: more Fizz means more damage and more cans. Drops <style=cIsHealing>healing Pepsi cans</style> for each player: more Fizz, more cans.");
        }

        /// <summary>
        /// Each token is registered with one LanguageAPI.Add call, passing the key and value
        /// straight through.
        /// </summary>
        static void Add(string key, string value) => LanguageAPI.Add(key, value);
    }
}
