using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Contains information about a translation provider.
    /// </summary>
    public class TranslationProviderInfo
    {
        /// <summary>
        /// Gets or sets the name of the provider.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name of the provider.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the list of supported language codes.
        /// </summary>
        public List<string> SupportedLanguages { get; set; }

        /// <summary>
        /// Gets or sets the default prompt used by the provider.
        /// </summary>
        public string DefaultPrompt { get; set; }
    }
}
