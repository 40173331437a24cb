/*
 * Defines the request and response shapes for suggesting a batch name: the request carries item
 * coordinates, a subitem flag, a language and target languages, and the response returns the name
 * under the lowercase JSON key name.
 */
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    // Request payload for suggesting a batch name
    public class SuggestBatchNameRequest
    {
        /// <summary>
        /// A payload that omits Items or TargetLanguages keeps these initial empty lists instead of
        /// null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Items")]
        public List<TranslationItemRequest> Items { get; set; } = new List<TranslationItemRequest>();

        [Newtonsoft.Json.JsonProperty("IncludeSubitems")]
        public bool IncludeSubitems { get; set; }

        public string Language { get; set; }

        [Newtonsoft.Json.JsonProperty("TargetLanguages")]
        public List<string> TargetLanguages { get; set; } = new List<string>();
    }

    // Response payload for suggesting a batch name
    public class SuggestBatchNameResponse
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
    }
}
