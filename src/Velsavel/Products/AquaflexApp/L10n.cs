using System;
using System.Collections.Generic;
using System.Globalization;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The app's strings by key, in the chosen locale; only English strings exist, so every locale falls back to them.
    /// </summary>
    public static partial class L10n
    {
        /// <summary>
        /// English until SetLocale is called.
        /// </summary>
        public static CultureInfo LocaleCulture { get; private set; } = CultureInfo.GetCultureInfo("en");

        public static void SetLocale(string locale)
        {
            CultureInfo culture;
            try
            {
                // An unknown culture name falls back to "en" rather than throwing.
                culture = CultureInfo.GetCultureInfo(locale);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.GetCultureInfo("en");
            }

            LocaleCulture = culture;
        }

        public static string Localize(string key, params object[] args)
        {
            string text;
            // A missing or unknown key returns the key itself.
            if (key == null || !English.TryGetValue(key, out text))
                text = key;
            // The culture only formats the arguments, such as numbers and dates. Without arguments
            // the text is returned unformatted, so any doubled braces stay doubled.
            return args == null || args.Length == 0 ? text : string.Format(LocaleCulture, text, args);
        }
    }
}
