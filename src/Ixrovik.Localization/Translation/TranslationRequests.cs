using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Carries one explicit item coordinate end to end.
    /// </summary>
    public class TranslationItemRequest
    {
        /// <summary>
        /// Named "Store" under default naming; the item ID binds as "ItemId".
        /// </summary>
        public string Store { get; set; }

        public string ItemId { get; set; }
    }

    /// <summary>
    /// Represents a single batch translation execution request.
    /// </summary>
    public class BatchTranslationRequest
    {
        /// <summary>
        /// A missing "sessionId" deserializes as Guid.Empty.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sessionId")]
        public System.Guid SessionId { get; set; }

        [Newtonsoft.Json.JsonProperty("provider")]
        public string Provider { get; set; }

        [Newtonsoft.Json.JsonProperty("batchMetadata")]
        public string BatchMetadata { get; set; }

        /// <summary>
        /// No initializer, so both lists are null when the body omits them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("languageMappings")]
        public List<LanguageMapping> LanguageMappings { get; set; }

        [Newtonsoft.Json.JsonProperty("items")]
        public List<TranslationItemRequest> Items { get; set; }

        /// <summary>
        /// Kept as a string; the job manager normalizes it and treats an unparsable value as no
        /// batch.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("batchId")]
        public string BatchId { get; set; }
    }

    /// <summary>
    /// Represents a source to target language mapping; both sides are explicit locale codes.
    /// </summary>
    public class LanguageMapping
    {
        [Newtonsoft.Json.JsonProperty("sourceLanguage")]
        public string SourceLanguage { get; set; }

        [Newtonsoft.Json.JsonProperty("targetLanguage")]
        public string TargetLanguage { get; set; }
    }

    /// <summary>
    /// Represents the response of the batch translation execution.
    /// </summary>
    public class BatchTranslationResponse
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public System.Guid Id { get; set; }

        [Newtonsoft.Json.JsonProperty("started")]
        public List<BatchTranslationResult> Started { get; set; }

        [Newtonsoft.Json.JsonProperty("skipped")]
        public List<BatchTranslationError> Skipped { get; set; }
    }

    /// <summary>
    /// Represents a successfully started individual job.
    /// </summary>
    public class BatchTranslationResult
    {
        /// <summary>
        /// No attribute, so this is "Store", not camelCase like its neighbours, under default
        /// naming.
        /// </summary>
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("itemId")]
        public string ItemId { get; set; }

        [Newtonsoft.Json.JsonProperty("targetLanguage")]
        public string TargetLanguage { get; set; }

        [Newtonsoft.Json.JsonProperty("jobId")]
        public string JobId { get; set; }
    }

    /// <summary>
    /// Represents a job that failed to start.
    /// </summary>
    public class BatchTranslationError
    {
        /// <summary>
        /// Also "Store" in PascalCase beside camelCase keys.
        /// </summary>
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("itemId")]
        public string ItemId { get; set; }

        [Newtonsoft.Json.JsonProperty("targetLanguage")]
        public string TargetLanguage { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Request for subscribing to multiple jobs of a batch.
    /// </summary>
    public class BatchSubscriptionRequest
    {
        [Newtonsoft.Json.JsonProperty("batchId")]
        public string BatchId { get; set; }

        [Newtonsoft.Json.JsonProperty("sessionId")]
        public System.Guid SessionId { get; set; }
    }
}
