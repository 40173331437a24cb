/*
 * Describes one translation job for an item, from a source to a target language through a named
 * provider, read and written with Newtonsoft.Json.
 */
namespace Ixrovik.Localization.Translation
{
    using System;
    using Newtonsoft.Json;

    public class TranslationRequest
    {
        /// <summary>
        /// Each property maps to a camelCase JSON key. SessionId is a non-nullable Guid, so a
        /// missing sessionId leaves it at its default value.
        /// </summary>
        [JsonProperty("sessionId")]
        public Guid SessionId { get; set; }

        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("targetLanguage")]
        public string TargetLanguage { get; set; }

        [JsonProperty("sourceLanguage")]
        public string SourceLanguage { get; set; }

        [JsonProperty("provider")]
        public string Provider { get; set; }

        /// <summary>
        /// Typed as a plain string, so any structured metadata travels as text.
        /// </summary>
        [JsonProperty("metadata")]
        public string Metadata { get; set; }

        [JsonProperty("batchId")]
        public string BatchId { get; set; }
    }
}
