using Ixrovik.Content;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Validates translation languages against canonical locale labels.
    /// </summary>
    internal static class TranslationLanguageValidation
    {
        /// <summary>
        /// Returns an error for an unknown source or target language.
        /// </summary>
        public static string GetError(string store, string sourceLanguage, string targetLanguage)
        {
            // A blank store gives a message here, not the exception RequireStore throws.
            if (string.IsNullOrWhiteSpace(store))
                return "An explicit translation store is required.";
            var configured = TranslationRequestCoordinates.Locales(store);
            // The source is checked first, and only the first error is returned.
            return TranslationLanguagePolicy.GetError(sourceLanguage, configured)
                ?? TranslationLanguagePolicy.GetError(targetLanguage, configured);
        }
    }
}
