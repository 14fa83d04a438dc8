/*
 * Looks up UI text in a per-language resource table chosen by a shared static current language.
 * The Language setter normalizes its value, so IsRightToLeft and the table lookups only ever see
 * one of the supported languages. Get and Format read that shared setting, while GetFor takes the
 * language as an argument. Lookups pass the invariant culture, so the chosen table, not the thread
 * culture, decides which text comes back.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    // Resolves UI strings for English, Arabic (right-to-left) and Russian.
    // Any other language is treated as English.
    public static class Strings
    {
        // One resource table per language; a key missing from the selected
        // table falls back to English, then to the key itself.
        private static readonly ResourceManager English = new ResourceManager(
            "DRADEREX.AddIns.JoistRibs.Resources.StringsEn", typeof(Strings).Assembly);
        private static readonly ResourceManager Arabic = new ResourceManager(
            "DRADEREX.AddIns.JoistRibs.Resources.StringsAr", typeof(Strings).Assembly);
        private static readonly ResourceManager Russian = new ResourceManager(
            "DRADEREX.AddIns.JoistRibs.Resources.StringsRu", typeof(Strings).Assembly);

        // Languages with their own resource table.
        public static readonly AmsLanguage[] Supported =
        {
            AmsLanguage.English,
            AmsLanguage.Arabic,
            AmsLanguage.Russian
        };

        public static AmsLanguage Normalize(AmsLanguage value)
        {
            // Membership test against Supported; any value not listed there maps to English.
            bool shipped = Array.IndexOf(Supported, value) >= 0;
            return shipped ? value : AmsLanguage.English;
        }

        private static AmsLanguage language = AmsLanguage.English;

        public static AmsLanguage Language
        {
            get { return language; }
            // Normalizing on write keeps the field inside Supported, so IsRightToLeft and Manager
            // agree on what the current language is.
            set { language = Normalize(value); }
        }

        public static bool IsRightToLeft
        {
            get { return language == AmsLanguage.Arabic; }
        }

        private static ResourceManager Manager(AmsLanguage lang)
        {
            // Normalizes again because GetFor accepts any language, not only the stored one.
            switch (Normalize(lang))
            {
                case AmsLanguage.Arabic: return Arabic;
                case AmsLanguage.Russian: return Russian;
                default: return English;
            }
        }

        public static string Get(string key)
        {
            return GetFor(language, key);
        }

        public static string GetFor(AmsLanguage lang, string key)
        {
            string s = Manager(lang).GetString(key, CultureInfo.InvariantCulture);
            if (s == null) s = English.GetString(key, CultureInfo.InvariantCulture);
            return s ?? key;
        }

        public static string Format(string key, params object[] args)
        {
            // A text whose placeholders don't match args, such as {2} with two arguments, makes
            // string.Format throw; the unformatted text is returned instead.
            try { return string.Format(CultureInfo.CurrentCulture, Get(key), args); }
            catch (FormatException) { return Get(key); }
        }
    }
}
