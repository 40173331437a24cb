namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Represents a field that needs to be translated. 
    /// Can be produced by any translation field extension.
    /// </summary>
    public class TranslationField
    {
        public string FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public string ItemId { get; set; }
        public string ItemPath { get; set; }
        
        /// <summary>
        /// Not serialized, so it never leaves through JSON and is lost on a round trip.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SourceValue { get; set; }
    }
}
