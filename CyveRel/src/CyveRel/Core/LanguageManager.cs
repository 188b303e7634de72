/*
 * Builds a case-insensitive map from three-letter ISO language codes to display names, covering
 * every neutral culture known to .NET.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyveRel.Core
{
    public static class LanguageManager
    {
        public static readonly Dictionary<string, string> LanguageDisplayNames;

        static LanguageManager()
        {
            LanguageDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
            {
                var language = cultureInfo.ThreeLetterISOLanguageName;
                // Several neutral cultures can share one three-letter code, and only the first one
                // listed is kept.
                if (!LanguageDisplayNames.ContainsKey(language))
                {
                    LanguageDisplayNames.Add(language, cultureInfo.DisplayName);
                }
            }
        }
    }
}
