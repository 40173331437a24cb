namespace Ixrovik.Localization.Translation.Models
{
    using Ixrovik.Localization.Translation.Models;

    /// <summary>
    /// Represents an incoming request to create provider settings in Sitecore.
    /// </summary>
    public class CreateProviderSettingsRequest
    {
        /// <summary>
        /// Gets or sets the provider service name.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the translation provider template ID.
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// Gets or sets the language to use when writing values.
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets the custom translation settings folder path.
        /// </summary>
        public string TranslationFolderPath { get; set; }

        /// <summary>
        /// Gets or sets the custom translation settings folder template ID.
        /// </summary>
        public string TranslationFolderTemplateId { get; set; }

        /// <summary>
        /// Gets or sets the custom translation providers folder path.
        /// </summary>
        public string TranslationProvidersPath { get; set; }

        /// <summary>
        /// Gets or sets the custom translation providers folder template ID.
        /// </summary>
        public string TranslationProvidersTemplateId { get; set; }
    }
}
