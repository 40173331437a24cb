/*
 * Carries the store, item id and language of a subitem-count request, with ItemId and Language
 * bound by explicit JSON names.
 */
using Newtonsoft.Json;

namespace Ixrovik.Localization.Translation
{
    public class DiscoverSubitemCountRequest
    {
        public string Store { get; set; }
        
        [JsonProperty("ItemId")]
        public string ItemId { get; set; }

        [JsonProperty("Language")]
        public string Language { get; set; }
    }
}
