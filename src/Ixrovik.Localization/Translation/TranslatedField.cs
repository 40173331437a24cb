namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// A translated value for one field of one item, as a translation provider returns it.
    /// </summary>
    public class TranslatedField
    {
        public string FieldId { get; set; }
        public string ItemId { get; set; }
        public string FieldValue { get; set; }

        /// <summary>The source value the translation was made from, for checks on the translated value.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SourceValue { get; set; }

        /// <summary>What reconciling the translated markup with the source's removed, or null.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string MarkupAdjustment { get; set; }
    }
}
