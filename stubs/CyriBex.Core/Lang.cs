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

    public static class LangRules
    {
        // A label as a key part: lower case letters and digits, other runs as one '_'.
        public static string Slug(string label)
        {
            var slug = new System.Text.StringBuilder();
            foreach (char c in label ?? "")
                if (char.IsLetterOrDigit(c)) slug.Append(char.ToLowerInvariant(c));
                else if (slug.Length > 0 && slug[slug.Length - 1] != '_') slug.Append('_');
            return slug.ToString().TrimEnd('_');
        }
    }
}
