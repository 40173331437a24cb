namespace Ixrovik.Localization.Translation.Models
{
    /// <summary>
    /// Describes a single resolved translation structure item.
    /// </summary>
    public class TranslationStructureItemInfo
    {
        /// <summary>
        /// Exists is reported separately from ItemId, Path and TemplateId.
        /// </summary>
        public bool Exists { get; set; }

        public string ItemId { get; set; }

        public string Path { get; set; }

        public string TemplateId { get; set; }
    }
}
