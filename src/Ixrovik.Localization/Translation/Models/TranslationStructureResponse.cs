namespace Ixrovik.Localization.Translation.Models
{
    /// <summary>
    /// Summarizes the resolved translation structure items.
    /// </summary>
    public class TranslationStructureResponse
    {
        /// <summary>
        /// Each folder has its own Exists, so one may exist alone.
        /// </summary>
        public TranslationStructureItemInfo TranslationFolder { get; set; }

        public TranslationStructureItemInfo TranslationProvidersFolder { get; set; }
    }
}
