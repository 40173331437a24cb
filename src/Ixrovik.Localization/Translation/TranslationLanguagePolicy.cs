/*
 * Checks a requested language against the configured codes, ignoring case, and on failure returns
 * a message listing the available codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Validates translation languages against the canonical language list.
    /// </summary>
    public static class TranslationLanguagePolicy
    {
        /// <summary>
        /// Returns a validation error, or null when the requested language is configured.
        /// </summary>
        public static string GetError(string requestedLanguage, IEnumerable<string> configuredLanguages)
        {
            // Drops blanks and merges entries that differ only in case before sorting, so the
            // listed order is stable: fr, EN, en gives EN, fr.
            string[] configured = (configuredLanguages ?? Enumerable.Empty<string>())
                .Where(language => !string.IsNullOrWhiteSpace(language))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(language => language, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // A blank request always fails, even when languages are configured, and an empty
            // configured list makes the message end in none.
            if (!string.IsNullOrWhiteSpace(requestedLanguage)
                && configured.Contains(requestedLanguage, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            return "Language '" + requestedLanguage + "' is not configured in the content store. "
                + "Use an exact configured language code. Available languages: "
                + (configured.Length == 0 ? "none" : string.Join(", ", configured)) + ".";
        }
    }
}
