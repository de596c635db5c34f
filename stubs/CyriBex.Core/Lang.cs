// Stands in for the core plug-in's language strings: no translations are loaded here, so a key
// reads as the English fallback its caller gives, with {0}.. filled from the args.
using System;
using System.Globalization;

namespace CyriBex.Core
{
    public static class Lang
    {
        public static string Language { get; set; } = "English";

        public static string T(string key, string fallback, params object[] args)
        {
            string text = fallback ?? key ?? "";
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.CurrentCulture, text, args); }
            catch (FormatException) { return text; }
        }

        // A text made from game data (a label, a name), read as T reads a key.
        public static string Derived(string key, string fallback) => T(key, fallback);
    }
}
