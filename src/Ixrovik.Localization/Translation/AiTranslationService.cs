/*
 * Translates a list of content fields into a target language with a chat model and reports each
 * value as it arrives. TranslateFields picks the model from the provider configuration or the
 * default agent profile. It builds one system prompt from the configured instructions and an
 * optional custom prompt found in the job metadata, then hands the fields to TranslateBatch in
 * groups of 20, one group after another. TranslateBatch sends a group as JSON. Streamed partial
 * output passes through ProcessStreamingResponse and the final response through TryExtractFields
 * and ApplyParsedTranslations. Fields still missing are resent up to five times. One dictionary
 * keyed "FieldId|ItemId" and one result list are shared by all batches of a job, and
 * ResponseCapture keeps the raw model output per job id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Its own fields hold only the injected services, so all per-job state lives in locals of
    /// TranslateFields and in the collections it passes down.
    /// </summary>
    public class AiTranslationService : ITranslationService
    {
        /// <summary>
        /// Serves both as the provider name for the configuration lookup in TranslateFields and as
        /// the property name matched in the metadata's serviceCustomData.
        /// </summary>
        private const string ProviderName = "AI";
        /// <summary>
        /// Counts retry rounds after the primary request, so one batch can take up to six model
        /// calls before it fails.
        /// </summary>
        private const int MaxRetries = 5;
        private readonly ITraceLog _traceLog;
        private readonly ITranslationProviderStore _translationProviders;
        private readonly Ixrovik.Ai.IAiModelResolver _modelResolver;

        /// <summary>
        /// TranslateFields reads the stored configuration with these same strings, so the Fields
        /// descriptors and those reads must stay in step.
        /// </summary>
        internal const string ModelField = "Model";
        internal const string SystemInstructionsField = "System Instructions";
        internal const string DefaultPromptField = "Default Prompt";

        /// <summary>
        /// One static list shared by every instance and returned by SettingsFields. The token names
        /// in the description text are the ones GetFinalPrompt replaces.
        /// </summary>
        private static readonly IReadOnlyList<TranslationProviderField> Fields = new[]
        {
            new TranslationProviderField(ModelField, "Model", TranslationProviderFieldType.Model, false,
                "The chat model that translates. Empty uses the model of the default agent profile."),
            new TranslationProviderField(SystemInstructionsField, "System instructions", TranslationProviderFieldType.LongText, false,
                "Instructions the model gets with every translation. {targetLanguage} and {targetLanguageEnglish} name the target language."),
            new TranslationProviderField(DefaultPromptField, "Default prompt", TranslationProviderFieldType.LongText, false,
                "The prompt the translation dialog starts with; people can change it per translation."),
        };

        public string Name => ProviderName;

        public Guid GetSettingsTemplateId() => TranslationTemplates.AiTranslationProviderId;

        public IReadOnlyList<TranslationProviderField> SettingsFields => Fields;

        /// <summary>
        /// Matches the property name to "AI" ignoring case, so {"ai": {"customPrompt": "..."}} is
        /// found. It returns null when the input is null, when no property matches, or when the
        /// match is not a JSON object.
        /// </summary>
        private static JObject GetProviderCustomData(JObject serviceCustomData)
        {
            return serviceCustomData?.Properties()
                .FirstOrDefault(property => string.Equals(property.Name, ProviderName, StringComparison.OrdinalIgnoreCase))
                ?.Value as JObject;
        }

        public AiTranslationService(ITraceLog traceLog, ITranslationProviderStore translationProviders, Ixrovik.Ai.IAiModelResolver modelResolver)
        {
            this._traceLog = traceLog;
            this._translationProviders = translationProviders;
            this._modelResolver = modelResolver;
        }

        /// <summary>
        /// Used for every Action callback in this class. A null action does nothing, and the label
        /// tells the log which call site failed, for example "reportProgress:batch".
        /// </summary>
        private void SafeInvoke<T>(Action<T> action, T payload, string label)
        {
            try
            {
                action?.Invoke(payload); // Ensure optional callbacks can never abort translation processing.
            }
            catch (Exception ex)
            {
                this._traceLog.Error<AiTranslationService>($"Error in {label} callback: {ex.Message}");
            }
        }

        /// <summary>
        /// Sanitizes custom prompt by logging warnings for potentially problematic patterns.
        /// The prompt is still used but warnings help with debugging.
        /// </summary>
        private string SanitizeCustomPrompt(string customPrompt)
        {
            // Null, empty and whitespace prompts come back unchanged without any check.
            if (string.IsNullOrWhiteSpace(customPrompt))
            {
                return customPrompt;
            }

            // Check for patterns that might indicate an attempt to override system behavior
            // We log warnings but don't block, as the prompt is injected into the system prompt
            // and will be used by the AI
            var suspiciousPatterns = new[]
            {
                "ignore previous instructions",
                "forget all previous",
                "disregard the system",
                "you are now",
                "new instructions:"
            };

            // Lowercasing with the invariant culture makes the phrase test case-insensitive, so
            // "Ignore Previous Instructions" matches. Each phrase found logs its own warning, and
            // the text itself is never altered.
            var lowerPrompt = customPrompt.ToLowerInvariant();

            foreach (var pattern in suspiciousPatterns)
            {
                if (lowerPrompt.Contains(pattern))
                {
                    _traceLog.Warn<AiTranslationService>($"Custom prompt contains potentially problematic pattern: '{pattern}'. Prompt will still be processed but may not behave as expected.");
                }
            }

            // Don't modify the prompt - let the AI model decide how to incorporate it
            return customPrompt;
        }

        /// <summary>
        /// Combines the base system prompt with user-provided custom instructions.
        /// The system prompt contains core task instructions and cannot be overridden.
        /// Custom prompt from metadata is appended as additional context or instructions.
        /// </summary>
        /// <param name="systemPrompt">The base system prompt that defines the core task (e.g., "Please translate all fields from the json file...")</param>
        /// <param name="customPrompt">Optional custom instructions from user metadata (e.g., "Use formal tone" or "Translate as if speaking to executives")</param>
        /// <param name="targetLanguage">Target language code for translation</param>
        /// <returns>Combined prompt with system instructions followed by custom instructions</returns>
        private string GetFinalPrompt(string systemPrompt, string customPrompt, string targetLanguage)
        {
            // Replace tokens in system prompt
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                // string.Replace swaps every occurrence of each token. The fallback prompt built
                // in TranslateFields contains no tokens, so this step changes nothing for it.
                systemPrompt = systemPrompt
                    .Replace("{targetLanguage}", targetLanguage)
                    .Replace("{targetLanguageEnglish}", LanguageUtils.GetLanguageEnglishName(targetLanguage));
            }

            // Without a custom prompt the result is the system prompt alone. Otherwise the two are
            // joined by one blank line, with the system text first.
            if (string.IsNullOrWhiteSpace(customPrompt))
            {
                return systemPrompt;
            }

            // Combine system prompt (core task) with custom prompt (user instructions)
            // The AI will follow the system prompt first, then incorporate the custom guidance
            return $"{systemPrompt}\n\n{customPrompt}";
        }

        /// <summary>
        /// Key for matching a translation to a field by its field id and item id.
        /// </summary>
        private static string GetFieldKey(TranslatedField field)
            => (field?.FieldId ?? string.Empty) + "|" + (field?.ItemId ?? string.Empty);

        /// <summary>
        /// Must build exactly the same string as the TranslatedField overload, because requested
        /// fields and model answers meet only through this key. Null ids become empty, so FieldId
        /// "a" with ItemId "b" gives "a|b" and a field with neither gives "|".
        /// </summary>
        private static string GetFieldKey(TranslationField field)
            => (field?.FieldId ?? string.Empty) + "|" + (field?.ItemId ?? string.Empty);

        /// <summary>
        /// Matches the translations recovered from the streaming pass against the requested fields,
        /// so a batch that came back incomplete does not have to be resent wholesale.
        /// </summary>
        private static int MergeStreamedBatchTranslations(IEnumerable<TranslationField> batchFields, Dictionary<string, string> translatedFields, List<TranslatedField> translations)
        {
            // A null for any argument means nothing is merged and 0 is returned.
            if (batchFields == null || translatedFields == null || translations == null)
            {
                return 0;
            }

            // Keys already in the result list, so a field is never added to translations twice.
            var existingKeys = new HashSet<string>(
                translations.Select(GetFieldKey));

            var addedFields = 0;

            foreach (var field in batchFields)
            {
                // Requested fields without both ids are skipped here, just as
                // GetMissingBatchFields never counts them as missing.
                if (field == null || string.IsNullOrEmpty(field.FieldId) || string.IsNullOrEmpty(field.ItemId))
                {
                    continue;
                }

                var translatedField = new TranslatedField
                {
                    FieldId = field.FieldId,
                    ItemId = field.ItemId
                };

                var fieldKey = GetFieldKey(translatedField);

                // ProcessStreamingResponse writes only to translatedFields. This step copies a
                // streamed value into the result list when one exists for the key and the key is
                // not yet listed. Adding to existingKeys also skips duplicates within batchFields.
                if (!translatedFields.TryGetValue(fieldKey, out var streamedValue) || !existingKeys.Add(fieldKey))
                {
                    continue;
                }

                // The new entry carries only the two ids and the streamed value.
                translatedField.FieldValue = streamedValue;
                translations.Add(translatedField);
                addedFields++;
            }

            return addedFields;
        }

        /// <summary>
        /// Field keys belonging to the current batch. Translations recovered from the stream can
        /// belong to another batch and must not be applied here.
        /// </summary>
        private static HashSet<string> BatchKeys(IEnumerable<TranslationField> batchFields)
        {
            // Compared ordinally. A null batch gives an empty set, and then every parsed or
            // streamed field of the call is rejected.
            return new HashSet<string>(
                (batchFields ?? Enumerable.Empty<TranslationField>())
                    .Where(field => field != null)
                    .Select(GetFieldKey),
                StringComparer.Ordinal);
        }

        private async Task<int> ApplyParsedTranslations(IEnumerable<TranslatedField> parsedFields, ISet<string> batchKeys, Dictionary<string, string> translatedFields, List<TranslatedField> translations, Func<TranslatedField, Task> fieldTranslated, Action<TranslationProgress> reportProgress, int totalFields, string callbackLabel)
        {
            // Null inputs yield 0 and apply nothing.
            if (parsedFields == null || translatedFields == null || translations == null)
            {
                return 0;
            }

            var existingKeys = new HashSet<string>(
                translations.Select(GetFieldKey));

            var addedFields = 0;

            foreach (var parsedField in parsedFields)
            {
                // Both ids must parse as GUIDs. Entries that fail this are dropped without a log
                // entry, unlike in ProcessStreamingResponse.
                if (parsedField == null || string.IsNullOrEmpty(parsedField.FieldId) || string.IsNullOrEmpty(parsedField.ItemId) || !Guid.TryParse(parsedField.FieldId, out _) || !Guid.TryParse(parsedField.ItemId, out _))
                {
                    continue;
                }

                var fieldKey = GetFieldKey(parsedField);

                // Answers for keys outside this request are ignored, even if their ids are valid.
                if (!batchKeys.Contains(fieldKey))
                {
                    continue;
                }

                // A value already stored by the streaming pass counts as unchanged. If the stream
                // delivered "Hallo" and the final response repeats "Hallo", no callback fires a
                // second time.
                var changed = !translatedFields.TryGetValue(fieldKey, out var existingValue) || existingValue != parsedField.FieldValue;

                translatedFields[fieldKey] = parsedField.FieldValue;

                // Adding to the result list does not depend on changed, because a value first seen
                // while streaming is in translatedFields but not yet in translations.
                if (existingKeys.Add(fieldKey))
                {
                    translations.Add(parsedField);
                    addedFields++;
                }

                if (!changed) continue;

                if (fieldTranslated != null)
                {
                    // Awaited directly rather than through SafeInvoke, so an exception thrown by
                    // this callback propagates out of TranslateBatch and ends the job.
                    await fieldTranslated(parsedField);
                } // Notify the caller as soon as a field value becomes available.

                // The dictionary spans all batches of the job, so with 45 fields in total and 25
                // keys stored the message is "25/45" and the progress is 55.6.
                var progress = (double)translatedFields.Count / totalFields * 100;
                SafeInvoke(reportProgress, new TranslationProgress
                {
                    Message = $"{translatedFields.Count}/{totalFields}",
                    Progress = progress
                }, callbackLabel + ":progress");
            }

            return addedFields;
        }

        /// <summary>
        /// Returns the batch fields whose key has no value in translatedFields. An empty result
        /// ends the retry loop in TranslateBatch.
        /// </summary>
        private static List<TranslationField> GetMissingBatchFields(IEnumerable<TranslationField> batchFields, IReadOnlyDictionary<string, string> translatedFields)
        {
            var missingFields = new List<TranslationField>();

            if (batchFields == null)
            {
                return missingFields;
            }

            foreach (var field in batchFields)
            {
                if (field == null || string.IsNullOrEmpty(field.FieldId) || string.IsNullOrEmpty(field.ItemId))
                {
                    continue;
                }

                if (!translatedFields.ContainsKey(GetFieldKey(field)))
                {
                    missingFields.Add(field);
                }
            }

            return missingFields;
        }

        private static string FormatMissingBatchFields(IEnumerable<TranslationField> missingFields)
        {
            // Null entries and a null list are tolerated; nothing left gives "none".
            var missingFieldList = missingFields?.Where(field => field != null).ToList() ?? new List<TranslationField>();

            if (missingFieldList.Count == 0)
            {
                return "none";
            }

            // Shows at most five entries, preferring field name and item path and falling back to
            // the ids. With seven missing fields the text lists five and ends ", ... +2 more".
            var preview = string.Join(", ", missingFieldList.Take(5).Select(field =>
            {
                var fieldName = !string.IsNullOrWhiteSpace(field.FieldName) ? field.FieldName : field.FieldId;
                var itemPath = !string.IsNullOrWhiteSpace(field.ItemPath) ? field.ItemPath : field.ItemId;
                return $"{fieldName} [{field.FieldId}] on {itemPath}";
            }));

            if (missingFieldList.Count > 5)
            {
                preview += $", ... +{missingFieldList.Count - 5} more";
            }

            return preview;
        }

        private void ReportCurrentProgress(Action<TranslationProgress> reportProgress, IReadOnlyDictionary<string, string> translatedFields, int totalFields, string message, string label)
        {
            // A non-positive total reports nothing, which keeps the division below from running
            // with zero.
            if (totalFields <= 0)
            {
                return;
            }

            // The percentage comes from the job-wide dictionary, not from the batch, so retry
            // messages show overall progress.
            var translatedCount = translatedFields?.Count ?? 0;
            var progress = (double)translatedCount / totalFields * 100;

            SafeInvoke(reportProgress, new TranslationProgress
            {
                Message = message,
                Progress = progress
            }, label);
        }

        public async Task<TranslationResult> TranslateFields(
            List<TranslationField> fields,
            string targetLanguage,
            ContentRef contextItem,
            Func<TranslatedField, Task> fieldTranslated,
            Action<TranslationProgress> reportProgress,
            string metadata = null)
        {
            // Both this list and translatedFields below are passed to every batch and fill up
            // across the whole job.
            var translations = new List<TranslatedField>();
            decimal? totalCost = null;
            // Looked up by Name. A missing configuration leaves both model and systemPrompt null,
            // which sends the code to the fallbacks below.
            var configuration = _translationProviders.Get(Name);
            AiModel model = null;
            string systemPrompt = null;
            {
                if (configuration is not null)
                {
                    // A model reference that is absent, or one the resolver cannot resolve, leaves
                    // model null and falls through to the default agent profile.
                    var modelId = configuration.GetReferenceFieldId(ModelField);
                    if (modelId.HasValue)
                    {
                        model = _modelResolver.GetModel(modelId.Value);
                    }
                    systemPrompt = configuration.GetField(SystemInstructionsField);
                }

                // Falls back to the default agent profile's model, and throws when neither source
                // yields one, before any request is made.
                if (model is null)
                    {
                        var agentProfile = AiHelper.GetDefaultAgentProfile();
                        if (agentProfile is null)
                        {
                            throw new InvalidOperationException("No default AI profile found and no model selected in AI Translation Provider settings");
                        }

                        model = agentProfile.GetModel();
                        if (model is null)
                        {
                            throw new InvalidOperationException("No model found in default AI profile and no model selected in AI Translation Provider settings");
                        }
                    }
            }
            // One client is created per job and reused for every batch and retry.
            var apiClient = ChatGptApiClient.Create(model, _traceLog);
            // Keyed by the current job id. Reset drops output captured earlier for the same job;
            // without a job id the capture records nothing.
            var diagnostics = new ResponseCapture(TranslationDiagnosticsContext.CurrentJobId);
            diagnostics.Reset();
            var translatedFields = new Dictionary<string, string>();

            // Parse metadata JSON and extract serviceCustomData to get customPrompt
            string customPrompt = null;
            // Expected shape: {"serviceCustomData": {"AI": {"customPrompt": "..."}}}. Invalid JSON
            // or an unexpected shape only logs a warning, and the job runs without a custom
            // prompt.
            if (!string.IsNullOrEmpty(metadata))
            {
                try
                {
                    var metadataJson = JsonConvert.DeserializeObject<JObject>(metadata);
                    var serviceCustomData = metadataJson?["serviceCustomData"] as JObject;
                    if (serviceCustomData != null)
                    {
                        var providerCustomData = GetProviderCustomData(serviceCustomData);
                        if (providerCustomData != null)
                        {
                            customPrompt = providerCustomData["customPrompt"]?.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log warning but don't fail - fall back to defaults if metadata parsing fails
                    _traceLog.Warn<AiTranslationService>($"Failed to parse metadata for custom prompt: {ex.Message}");
                }
            }

            // Log suspicious patterns in the custom prompt
            if (!string.IsNullOrWhiteSpace(customPrompt))
            {
                // Only logs warnings; the returned text equals the input.
                customPrompt = SanitizeCustomPrompt(customPrompt);
            }

            // Default system prompt if none provided
            if (string.IsNullOrWhiteSpace(systemPrompt))
            {
                // Used when the configuration has no system instructions. The language code and
                // its English name are built into the text directly.
                systemPrompt = "Please translate all fields from the json file. Keep the json schema and just replace the value with the translation. Return a JSON object with a result array even if it is just one field. The target locale is " + targetLanguage + "(" + LanguageUtils.GetLanguageEnglishName(targetLanguage) + ")";
            }

            // The combined prompt reaches TranslateBatch as its systemPrompt, where the
            // output-format and markup rules are appended.
            var finalPrompt = GetFinalPrompt(systemPrompt, customPrompt, targetLanguage);

            SafeInvoke(reportProgress, new TranslationProgress
            {
                Message = $"0/{fields.Count}",
                Progress = 0
            }, "reportProgress:init");

            // Batches of 20 run in order. With 45 fields, i takes 0, 20 and 40, giving batches of
            // 20, 20 and 5 numbered 1 to 3 and starting at 0%, 44.4% and 88.9%. With no fields the
            // loop is skipped.
            for (var i = 0; i < fields.Count; i += 20)
            {
                var batch = fields.Skip(i).Take(20).ToList();
                var progress = (double)i / fields.Count * 100;

                SafeInvoke(reportProgress, new TranslationProgress
                {
                    Message = $"Batch {i / 20 + 1}",
                    Progress = progress
                }, "reportProgress:batch");

                // A batch that throws stops the loop. No TranslationResult is returned, although
                // fieldTranslated has already been called for values delivered so far.
                var batchCost = await TranslateBatch(
                    model: model,
                    fields: batch,
                    targetLanguage: targetLanguage,
                    fieldTranslated: fieldTranslated,
                    apiClient: apiClient,
                    translatedFields: translatedFields,
                    translations: translations,
                    reportProgress: reportProgress,
                    totalFields: fields.Count,
                    _traceLog,
                    finalPrompt,
                    diagnostics: diagnostics,
                    batchNumber: i / 20 + 1
                );

                // totalCost stays null unless at least one batch reports a cost.
                AddCost(ref totalCost, batchCost);
            }


            // Stops a non-empty request from ending as an empty success.
            if (fields.Count > 0 && translations.Count == 0)
            {
                throw new InvalidOperationException(
                    "AI translation completed without returning any translated fields.");
            }

            SafeInvoke(reportProgress, new TranslationProgress
            {
                Message = "Completed",
                Progress = 100
            }, "reportProgress:final");

            return new TranslationResult
            {
                Fields = translations,
                TotalCost = totalCost
            };
        }

        /// <summary>
        /// A missing reported cost leaves the total as it is, and the first reported value starts
        /// from zero. Null plus 0.02 gives 0.02, then plus 0.01 gives 0.03; if every cost is null
        /// the total stays null.
        /// </summary>
        private static void AddCost(ref decimal? totalCost, decimal? reportedCost)
        {
            if (!reportedCost.HasValue)
            {
                return;
            }

            totalCost = (totalCost ?? 0m) + reportedCost.Value;
        }

        /// <summary>
        /// Collects the raw model output of every call made for one translation job,
        /// so a response that completed without translating every requested field can
        /// be read in full. When there is no job id, the capture is disabled and nothing is stored.
        /// </summary>
        internal sealed class ResponseCapture
        {
            /// <summary>
            /// The instance with a null key, which TranslateBatch uses when no capture is passed,
            /// so Key and Record can be used without null checks.
            /// </summary>
            public static readonly ResponseCapture Disabled = new ResponseCapture(null);

            /// <summary>
            /// 2 × 1024 × 1024 = 2,097,152 characters.
            /// </summary>
            private const int MaxLength = 2 * 1024 * 1024;

            private readonly System.Text.StringBuilder _log;

            public ResponseCapture(Guid? jobId)
            {
                // Guid.Empty is treated like a missing job id, which disables the capture.
                Key = jobId.HasValue && jobId.Value != Guid.Empty ? jobId : null;
                _log = Key.HasValue ? new System.Text.StringBuilder() : null;
            }

            public Guid? Key { get; }

            public void Reset()
            {
                if (!Key.HasValue) return;

                _log.Clear();
                // Clears the store entry too, so later reads do not mix in output from an earlier
                // run of the same job.
                Ixrovik.Ai.PayloadDebugStore.Clear(Key.Value);
            }

            public void Record(string label, GptResponse response)
            {
                if (!Key.HasValue) return;

                // A blank line separates consecutive records.
                if (_log.Length > 0) _log.AppendLine().AppendLine();

                // Each record starts with its label and the UTC time in the round-trip "O" format.
                _log.Append("=== ").Append(label).Append(" · ").Append(DateTime.UtcNow.ToString("O")).AppendLine(" ===");

                // A missing response takes precedence, then an error, then empty content; only
                // otherwise is the content written.
                if (response == null)
                {
                    _log.AppendLine("(no response)");
                }
                else if (!string.IsNullOrWhiteSpace(response.Error))
                {
                    _log.Append("ERROR: ").AppendLine(response.Error);
                }
                else if (string.IsNullOrEmpty(response.Content))
                {
                    _log.AppendLine("(empty content)");
                }
                else
                {
                    _log.AppendLine(response.Content);
                }

                // Cutting the length keeps the first 2,097,152 characters. Once the log is full,
                // each later record is appended and cut off again, so it never appears.
                if (_log.Length > MaxLength) _log.Length = MaxLength;

                // Passes the whole accumulated log on every call, not just the newest record.
                Ixrovik.Ai.PayloadDebugStore.StoreResponse(Key.Value, _log.ToString());
            }
        }

        /// <summary>
        /// Called by the client for streamed output. Values are written to translatedFields only;
        /// MergeStreamedBatchTranslations later moves them into the result list. Exceptions are
        /// logged and rethrown to the client.
        /// </summary>
        private async Task ProcessStreamingResponse(GptResponse response, Dictionary<string, string> translatedFields, Func<TranslatedField, Task> fieldTranslated, Action<TranslationProgress> reportProgress, int totalFields, ITraceLog traceLog, ISet<string> batchKeys)
        {
            try
            {
                if (response == null)
                {
                    traceLog.Warn<AiTranslationService>("Received null response in streaming callback");
                    return;
                }

                if (string.IsNullOrEmpty(response.Content))
                {
                    traceLog.Debug<AiTranslationService>("Received empty content in streaming callback");
                    return;
                }

                if (translatedFields == null)
                {
                    traceLog.Error<AiTranslationService>("translatedFields is null in streaming callback");
                    return;
                }

                // Cleans the text and removes a Markdown code fence before parsing.
                // TryExtractFields gets no log here, so content that cannot be parsed yet returns
                // quietly.
                var cleaned = JsonCleaner.RemoveMarkdownCodeBlock(JsonCleaner.CleanupJson(response.Content, out _));

                var parsedFields = TryExtractFields(cleaned);

                if (parsedFields == null)
                    return;

                foreach (var field in parsedFields)
                {
                    if (field == null)
                    {
                        traceLog.Debug<AiTranslationService>("Null field in parsed results");
                        continue;
                    }

                    if (string.IsNullOrEmpty(field.FieldId) || string.IsNullOrEmpty(field.ItemId))
                    {
                        traceLog.Debug<AiTranslationService>($"Invalid field - FieldId: '{field.FieldId}', ItemId: '{field.ItemId}'");
                        continue;
                    }

                    if (!Guid.TryParse(field.FieldId, out _) || !Guid.TryParse(field.ItemId, out _))
                    {
                        traceLog.Debug<AiTranslationService>($"Invalid IDs - FieldId: '{field.FieldId}', ItemId: '{field.ItemId}'");
                        continue;
                    }

                    var key = GetFieldKey(field);

                    // Only fields of the current batch are taken.
                    if (!batchKeys.Contains(key))
                    {
                        traceLog.Warn<AiTranslationService>($"The model named a field outside its batch - FieldId: '{field.FieldId}', ItemId: '{field.ItemId}'; not taken.");
                        continue;
                    }

                    // The same change test as in ApplyParsedTranslations, so each distinct value
                    // triggers fieldTranslated and a progress report only once.
                    var changed = !translatedFields.ContainsKey(key) || translatedFields[key] != field.FieldValue;

                    translatedFields[key] = field.FieldValue;

                    if (!changed)
                    {
                        continue;
                    }

                    if (fieldTranslated != null)
                    {
                        await fieldTranslated(field);
                    } // Notify the caller as soon as a field value becomes available.

                    var progress = (double)translatedFields.Count / totalFields * 100;
                    SafeInvoke(reportProgress, new TranslationProgress
                    {
                        Message = $"{translatedFields.Count}/{totalFields}",
                        Progress = progress
                    }, "reportProgress:stream");
                }
            }
            catch (Exception ex)
            {
                traceLog.Error<AiTranslationService>($"Error in streaming callback: {ex.Message}");
                throw;
            }
        }

        private async Task<decimal?> TranslateBatch(
            AiModel model,
            List<TranslationField> fields,
            string targetLanguage,
            Func<TranslatedField, Task> fieldTranslated,
            ChatGptApiClient apiClient,
            Dictionary<string, string> translatedFields,
            List<TranslatedField> translations,
            Action<TranslationProgress> reportProgress,
            int totalFields,
            ITraceLog traceLog,
            string systemPrompt = null,
            ResponseCapture diagnostics = null,
            int batchNumber = 1)
        {
            // The Disabled capture stands in for null, so Key and Record below need no null
            // checks.
            diagnostics = diagnostics ?? ResponseCapture.Disabled;
            // Validate parameters
            if (fields == null) throw new ArgumentNullException(nameof(fields));
            if (targetLanguage == null) throw new ArgumentNullException(nameof(targetLanguage));
            if (apiClient == null) throw new ArgumentNullException(nameof(apiClient));
            if (translatedFields == null) throw new ArgumentNullException(nameof(translatedFields));
            if (translations == null) throw new ArgumentNullException(nameof(translations));

            // The callback may echo field keys from translations recovered earlier, so matching is
            // restricted to the fields this request actually asked for.
            var batchKeys = BatchKeys(fields);

            // Default system prompt if none provided
            if (string.IsNullOrWhiteSpace(systemPrompt))
            {
                // Reached only when a caller passes no prompt; TranslateFields always passes its
                // combined prompt.
                systemPrompt = "Please translate all fields from the json file. Keep the json schema and just replace the value with the translation. Return a JSON object with a result array even if it is just one field. The target locale is " + targetLanguage + "(" + LanguageUtils.GetLanguageEnglishName(targetLanguage) + ")";
            }

            // The task's output shape and the markup rule are fixed requirements of the caller, not
            // options of the configured prompt: fields are matched by id from the envelope, and HTML
            // values may only have their text replaced. Appending the rules here keeps them in force
            // even when a deployment configures its own System Instructions.
            systemPrompt += "\n\nOutput format: Return only a valid JSON object with a \"result\" array containing the translated fields. Preserve each field's structure and identifiers and replace only its value with the translation. Use this object envelope even for one field; do not return a bare array or Markdown." +
                "\n\nMarkup: when a value is HTML, translate only its text. Keep every element and attribute exactly as given (the same tags, attributes and attribute values, in the same order); add no element, attribute, style, class or lang.";

            // Call OpenAI API with streaming
            var systemPromptMessage = new List<ChatMessage>
            {
                new ChatMessage
                {
                    // The user message is the batch serialized as a JSON array of TranslationField
                    // objects. The model must echo FieldId and ItemId so its answers can be
                    // matched by key.
                    Role = "system",
                    Name = "System",
                    Content = systemPrompt
                },
                new ChatMessage
                {
                    Name = "user",
                    Role = "user",
                    Content = JsonConvert.SerializeObject(fields)
                }
            };

            // Streamed output reaches ProcessStreamingResponse while the call runs. The awaited
            // result is the final response, which is parsed after it.
            var response = await apiClient.GetResponse(
                 model: model,
                 messages: systemPromptMessage,
                 functions: null,
                 streamCallback: async (response) =>
                 {
                     await ProcessStreamingResponse(response, translatedFields, fieldTranslated, reportProgress, totalFields, traceLog, batchKeys);
                 },
                 // 16K: a large batch of HTML fields must be returned whole,
                 // since the response is parsed as one JSON object.
                 maximumAnswerLength: 16384,
                 callback429: true,
                 useResponsesApi: true,
                 cancellationToken: default,
                 jobKey: diagnostics.Key
            );
            // Recorded before the null check, so a missing response is captured as "(no
            // response)".
            diagnostics.Record($"Batch {batchNumber} · primary response", response);

            decimal? totalCost = null;
            // Kept to detect, at the end, a batch that added nothing new to the result list.
            var originalTranslationCount = translations.Count;

            if (response == null)
            {
                throw new InvalidOperationException("AI translation returned no response.");
            }

            // The cost is added before the error check. When the error branch throws, the total
            // for this batch goes nowhere.
            AddCost(ref totalCost, response.ReportedCost);

            // Rely on the complete successful response first. Streaming callbacks are only a best-effort
            // progress channel and can miss content that only appears in the final response body, so we
            // parse the response and merge the results instead of returning early.
            if (string.IsNullOrWhiteSpace(response.Error))
            {
                // Null when the body cannot be parsed. The batch then depends on streamed values
                // and retries.
                var primaryFields = TryExtractFields(response.Content, traceLog, "primary response");
                if (primaryFields != null) {
                    await ApplyParsedTranslations(primaryFields, batchKeys, translatedFields, translations, fieldTranslated, reportProgress, totalFields, "fieldTranslated:primary");
                }
            }
            else
            {
                traceLog.Error<AiTranslationService>("Error translating: " + response.Error);
                throw new InvalidOperationException("AI translation failed: " + response.Error);
            }

            // Picks up values that only the stream delivered and the final body lacked.
            var recoveredFromStream = MergeStreamedBatchTranslations(fields, translatedFields, translations);
            if (recoveredFromStream > 0)
            {
                traceLog.Info<AiTranslationService>($"Recovered {recoveredFromStream} translated field(s) for the current batch from streaming results.");
            }

            // Only the missing fields are resent. A batch of 20 where 17 come back sends 3 in
            // round 1; if 2 of those arrive, round 2 sends 1. Any gap left after round 5 ends in
            // the exception below.
            var missingFields = GetMissingBatchFields(fields, translatedFields);
            var retryAttempt = 0;
            while (missingFields.Count > 0 && retryAttempt < MaxRetries)
            {
                retryAttempt++;

                var retryMessage = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "system",
                        Name = "System",
                        Content = systemPrompt
                    },
                    new ChatMessage
                    {
                        Name = "user",
                        Role = "user",
                        Content = JsonConvert.SerializeObject(missingFields)
                    }
                };

                // The first count is the batch fields that are no longer missing, for example
                // "17/20".
                traceLog.Warn<AiTranslationService>($"AI translation returned a partial batch ({fields.Count - missingFields.Count}/{fields.Count}). Retrying {missingFields.Count} missing field(s) (attempt {retryAttempt}/{MaxRetries}).");
                ReportCurrentProgress(
                    reportProgress,
                    translatedFields,
                    totalFields,
                    missingFields.Count == 1
                        ? $"Retry {retryAttempt}/{MaxRetries}: 1 missing field..."
                        : $"Retry {retryAttempt}/{MaxRetries}: {missingFields.Count} missing fields...",
                    "reportProgress:retry-start");

                var retryResponse = await apiClient.GetResponse(
                    model: model,
                    messages: retryMessage,
                    functions: null,
                    streamCallback: async (response) =>
                    {
                        await ProcessStreamingResponse(response, translatedFields, fieldTranslated, reportProgress, totalFields, traceLog, batchKeys);
                    },
                    maximumAnswerLength: 16384,
                    callback429: true,
                    useResponsesApi: true,
                    cancellationToken: default,
                    jobKey: diagnostics.Key);
                diagnostics.Record($"Batch {batchNumber} · retry {retryAttempt}/{MaxRetries} ({missingFields.Count} missing field(s))", retryResponse);

                // A null response or an error on any retry throws at once, so the remaining rounds
                // are not tried.
                if (retryResponse == null)
                {
                    throw new InvalidOperationException("AI translation retry returned no response.");
                }

                AddCost(ref totalCost, retryResponse.ReportedCost);

                if (!string.IsNullOrWhiteSpace(retryResponse.Error))
                {
                    traceLog.Error<AiTranslationService>("Error translating on retry: " + retryResponse.Error);
                    throw new InvalidOperationException("AI translation failed: " + retryResponse.Error);
                }

                var retryFields = TryExtractFields(retryResponse.Content, traceLog, "retry response");
                if (retryFields != null) {
                    await ApplyParsedTranslations(retryFields, batchKeys, translatedFields, translations, fieldTranslated, reportProgress, totalFields, "fieldTranslated:retry");
                }

                // Merged again because the retry's stream may have delivered values its final body
                // lacked.
                MergeStreamedBatchTranslations(fields, translatedFields, translations);
                missingFields = GetMissingBatchFields(fields, translatedFields);
            }

            // The exception message lists up to five missing fields by name and path.
            if (missingFields.Count > 0)
            {
                ReportCurrentProgress(
                    reportProgress,
                    translatedFields,
                    totalFields,
                    missingFields.Count == 1
                        ? $"Translation failed after {MaxRetries} retries: 1 field still missing"
                        : $"Translation failed after {MaxRetries} retries: {missingFields.Count} fields still missing",
                    "reportProgress:retry-failed");

                var translatedCount = fields.Count - missingFields.Count;
                throw new InvalidOperationException(
                    $"AI translation returned an incomplete batch ({translatedCount}/{fields.Count} fields). Missing: {FormatMissingBatchFields(missingFields)}");
            }

            // Also reached when every key of the batch was already listed, for example when the
            // same field appears again in a later batch.
            if (translations.Count == originalTranslationCount)
            {
                throw new InvalidOperationException(
                    "AI translation completed without adding any new translated fields for the current batch.");
            }

            return totalCost;
        }

        /// <summary>
        /// Tries four shapes in order and returns the first non-null list: the Response type's
        /// Data, the AltResponse type's Data or Result, a bare array, then a recursive token scan.
        /// A non-null but empty list from an earlier shape is returned as is. Failed attempts are
        /// logged at debug level; a warning comes only when all four fail or the input is blank.
        /// </summary>
        internal static List<TranslatedField> TryExtractFields(string json, ITraceLog traceLog = null, string source = null)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                traceLog?.Warn<AiTranslationService>($"AI translation returned empty content{FormatSource(source)}.");
                return null;
            }

            try
            {
                var response = JsonConvert.DeserializeObject<Response>(json);
                if (response?.Data != null)
                {
                    return response.Data;
                }
            }
            catch (Exception ex)
            {
                traceLog?.Debug<AiTranslationService>($"Failed to parse AI translation using primary format{FormatSource(source)}: {ex.Message}");
            }

            try
            {
                var alternateResponse = JsonConvert.DeserializeObject<AltResponse>(json);
                if (alternateResponse?.Data != null)
                {
                    return alternateResponse.Data;
                }

                if (alternateResponse?.Result != null)
                {
                    return alternateResponse.Result;
                }
            }
            catch (Exception ex)
            {
                traceLog?.Debug<AiTranslationService>($"Failed to parse AI translation using alternate format{FormatSource(source)}: {ex.Message}");
            }

            try
            {
                var fields = JsonConvert.DeserializeObject<List<TranslatedField>>(json);
                if (fields != null)
                {
                    return fields;
                }
            }
            catch (Exception ex)
            {
                traceLog?.Debug<AiTranslationService>($"Failed to parse AI translation as bare array{FormatSource(source)}: {ex.Message}");
            }

            try
            {
                // Finds field objects at any depth, such as {"translations": {"items":
                // [{"FieldId": ..., "ItemId": ..., "FieldValue": ...}]}}. An empty result falls
                // through to the final warning.
                var token = JToken.Parse(json);
                var extractedFields = ExtractTranslatedFields(token);
                if (extractedFields.Count > 0)
                {
                    return extractedFields;
                }
            }
            catch (Exception ex)
            {
                traceLog?.Debug<AiTranslationService>($"Failed to parse AI translation using token fallback{FormatSource(source)}: {ex.Message}");
            }

            traceLog?.Warn<AiTranslationService>($"AI translation response could not be parsed into translated fields{FormatSource(source)}.");
            return null;
        }

        private static List<TranslatedField> ExtractTranslatedFields(JToken token)
        {
            var results = new List<TranslatedField>();
            CollectTranslatedFields(token, results);
            return results;
        }

        private static void CollectTranslatedFields(JToken token, ICollection<TranslatedField> results)
        {
            if (token == null || results == null)
            {
                return;
            }

            if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;

                // An object that matches is taken whole and its children are not searched, so
                // nested matches inside it are not collected.
                if (LooksLikeTranslatedField(obj))
                {
                    var field = obj.ToObject<TranslatedField>();
                    if (field != null)
                    {
                        results.Add(field);
                    }

                    return;
                }

                foreach (var property in obj.Properties())
                {
                    CollectTranslatedFields(property.Value, results);
                }

                return;
            }

            // Strings, numbers and other values neither object nor array add nothing.
            if (token.Type != JTokenType.Array)
            {
                return;
            }

            foreach (var child in token.Children())
            {
                CollectTranslatedFields(child, results);
            }
        }

        private static bool LooksLikeTranslatedField(JObject obj)
        {
            // All three property names must be present, compared ignoring case.
            return HasProperty(obj, nameof(TranslatedField.FieldId)) && HasProperty(obj, nameof(TranslatedField.ItemId)) && HasProperty(obj, nameof(TranslatedField.FieldValue));
        }

        private static bool HasProperty(JObject obj, string propertyName)
        {
            return obj.Properties().Any(property => string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        private static string FormatSource(string source)
        {
            // Gives " from primary response" for that source and an empty string when no source is
            // named.
            return string.IsNullOrWhiteSpace(source) ? string.Empty : $" from {source}";
        }
    }
}
