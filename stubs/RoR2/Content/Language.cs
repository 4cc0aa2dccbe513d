// Stand-in for the game's localisation (RoR2.Language): token -> text; a token with no text reads as the token itself.
// R2API's LanguageAPI feeds it through SetGlobalString.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string currentLanguageName => "en";

        public static void SetGlobalString(string token, string text)
        {
            if (token != null) strings[token] = text;
        }

        public static bool IsTokenInvalid(string token) => token == null || !strings.ContainsKey(token);

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;

        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            try { return string.Format(format ?? "", args); }
            catch (System.FormatException) { return format; }
        }
    }
}
