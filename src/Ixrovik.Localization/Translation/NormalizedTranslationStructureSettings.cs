/*
 * Holds translation structure folder paths and template IDs, visible only inside this assembly.
 */
namespace Ixrovik.Localization.Translation
{
    using Sitecore.Data;

    internal class NormalizedTranslationStructureSettings
    {
        public string TranslationFolderPath { get; set; }

        /// <summary>
        /// Typed as a Sitecore ID, so string template IDs must be parsed before they are stored
        /// here.
        /// </summary>
        public ID TranslationFolderTemplateId { get; set; }

        public string TranslationProvidersPath { get; set; }

        public ID TranslationProvidersTemplateId { get; set; }
    }
}
