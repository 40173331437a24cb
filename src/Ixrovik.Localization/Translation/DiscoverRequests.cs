using Newtonsoft.Json;
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Request payload for POST /translation/discover-items-tree
    /// </summary>
    public class DiscoverItemsTreeRequest
    {
        /// <summary>
        /// No JsonProperty here, so Newtonsoft's default naming reads and writes this member as
        /// "Store".
        /// </summary>
        public string Store { get; set; }

        /// <summary>The checked roots, in the order the translator sees them.</summary>
        [JsonProperty("RootItemIds")]
        public List<string> RootItemIds { get; set; } = new List<string>();

        /// <summary>The translator's language tab — what counts as translated.</summary>
        [JsonProperty("Language")]
        public string Language { get; set; }
    }
}
