namespace Ixrovik.Localization.Translation
{
    using Sitecore.Data.Items;

    /// <summary>
    /// Represents the resolved translation folder and translation providers items.
    /// </summary>
    public class TranslationStructureResult
    {
        /// <summary>
        /// Gets or sets the translation folder item.
        /// </summary>
        public Item TranslationFolder { get; set; }

        /// <summary>
        /// Gets or sets the translation providers folder item.
        /// </summary>
        public Item TranslationProvidersFolder { get; set; }
    }
}
