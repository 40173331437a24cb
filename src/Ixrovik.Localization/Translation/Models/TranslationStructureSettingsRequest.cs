namespace Ixrovik.Localization.Translation.Models
{
    using Ixrovik.Localization.Translation.Models;

    /// <summary>
    /// Optional overrides for resolving translation structure paths and template IDs.
    /// </summary>
    public class TranslationStructureSettingsRequest
    {
        /// <summary>
        /// Gets or sets the translation settings folder path override.
        /// </summary>
        public string TranslationFolderPath { get; set; }

        /// <summary>
        /// Gets or sets the translation settings folder template ID override.
        /// </summary>
        public string TranslationFolderTemplateId { get; set; }

        /// <summary>
        /// Gets or sets the translation providers folder path override.
        /// </summary>
        public string TranslationProvidersPath { get; set; }

        /// <summary>
        /// Gets or sets the translation providers folder template ID override.
        /// </summary>
        public string TranslationProvidersTemplateId { get; set; }
    }
}
