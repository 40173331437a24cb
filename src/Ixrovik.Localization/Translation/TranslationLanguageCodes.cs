/*
 * Normalizes a language label with a registered ITranslationLanguageNames service when there is
 * one, and otherwise with the .NET culture name of the trimmed input.
 */
using System;
using System.Globalization;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Normalizes locale labels at the services that accept user language input.
    /// </summary>
    internal static class TranslationLanguageCodes
    {
        public static bool TryNormalize(string value, out string normalized)
        {
            // Blank input returns false and leaves normalized as null.
            normalized = null;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var names = ServiceLocator.ServiceProvider?
                .GetService(typeof(ITranslationLanguageNames)) as ITranslationLanguageNames;
            if (names != null)
                return names.TryNormalize(value, out normalized);

            // Without the service, an unknown culture returns false instead of throwing; en-us,
            // for example, normalizes to en-US.
            try
            {
                normalized = CultureInfo.GetCultureInfo(value.Trim()).Name;
                return !string.IsNullOrWhiteSpace(normalized);
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }
    }
}
