/*
 * Exposes a batch-translate agent tool that checks a request, resolves source items by GUID or
 * path (optionally with descendants), and pairs each item with each normalized target language.
 * Instead of translating inline, it persists one pending queue row per pair for background
 * workers. ExecuteAsync runs the path in order: argument checks, language normalization and store
 * validation, provider lookup, item resolution through ResolveItemsAsync, per-target permission
 * and running-job checks, then batch creation. A completion subscription, when wanted, is made
 * before the batch record and rows are written, and it is withdrawn if a failure happens before
 * the rows exist. GetApprovalInfo reuses the same resolution through the synchronous
 * TryResolveItems to decide whether supervised mode needs human approval.
 */
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Audit;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Readings;
using Ixrovik.Operations;
using Ixrovik.Export;
using Ixrovik.Settings;
using Ixrovik.Agents.Allowances;
using Ixrovik.Triggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Utils;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Function that starts an async batch translation for one or more content items.
    /// </summary>
    public class BatchTranslateFunction : BaseAgentFunction
    {
        /// <summary>
        /// Serialized as the filter JSON of the completion subscription, so the trigger is scoped
        /// to the batch whose normalized id is in batchId.
        /// </summary>
        [PreserveNames]
        private sealed class TranslationBatchCompletionFilter
        {
            [JsonProperty("batchId")]
            public string BatchId { get; set; }
        }

        private readonly TranslationJobManager _translationJobManager;
        private readonly TranslationBatchManager _translationBatchManager;
        /// <summary>
        /// All registered services; FindServiceByName searches them first by Name, then by the
        /// display name in the provider configuration.
        /// </summary>
        private readonly IEnumerable<ITranslationService> _translationServices;
        /// <summary>
        /// Passed into descendant traversal so that ItemExportTraversal can drop coordinates during
        /// includeSubitems expansion; it is never null after construction.
        /// </summary>
        private readonly IEnumerable<IItemExportFilter> _itemExportFilters;
        /// <summary>
        /// Read only to get the Display Name field when a provider is matched by display name.
        /// </summary>
        private readonly ITranslationProviderStore _translationProviders;
        /// <summary>
        /// May be null; then ResolveSubscribeToCompletionTrigger returns false and no subscription
        /// is attempted.
        /// </summary>
        private readonly IAgentTriggerService _triggerService;
        /// <summary>
        /// Writes the pending rows; when none is injected, a new instance is built from the trace
        /// log.
        /// </summary>
        private readonly TranslationQueueManager _translationQueueManager;
        /// <summary>
        /// Optional; when null, rows are still written but no wake-up signal is sent after
        /// queueing.
        /// </summary>
        private readonly TranslationQueueService _translationQueueService;

        /// <summary>
        /// Only the queue manager and the export filters get fallbacks. The job manager, batch
        /// manager and services are stored as given, and the trigger service and queue service may
        /// stay null.
        /// </summary>
        public BatchTranslateFunction(
            TranslationJobManager translationJobManager,
            TranslationBatchManager translationBatchManager,
            IEnumerable<ITranslationService> translationServices,
            IEnumerable<IItemExportFilter> itemExportFilters,
            ITranslationProviderStore translationProviders,
            IAgentTriggerService triggerService,
            ITraceLog traceLog,
            TranslationQueueManager translationQueueManager = null,
            TranslationQueueService translationQueueService = null,
            IOperationAllowanceStore allowanceStore = null)
            : base(traceLog, allowanceStore)
        {
            _translationJobManager = translationJobManager;
            _translationBatchManager = translationBatchManager;
            _translationServices = translationServices;
            _itemExportFilters = itemExportFilters ?? Enumerable.Empty<IItemExportFilter>();
            _translationProviders = translationProviders;
            _triggerService = triggerService;
            _translationQueueManager = translationQueueManager ?? new TranslationQueueManager(traceLog);
            _translationQueueService = translationQueueService;
        }

        /// <summary>
        /// The tool name the model must call; renaming it changes what agents invoke.
        /// </summary>
        public override string FunctionName => "batch-translate";

        /// <summary>
        /// The text shown to the model. Its promises (an immediate batchId, subscription before
        /// queueing, per-item includeSubitems) match the order ExecuteAsync follows, so keep them
        /// in step when that flow changes.
        /// </summary>
        public override string Description => "Starts an async batch translation for one or more content items into one or more target languages. " +
                                      "Creates new versions and translates all translatable fields (including datasource items referenced by page layouts). " +
                                      "Supports per-item includeSubitems expansion. " +
                                      "Returns a batchId immediately. Pass subscribeToCompletionTrigger:true to have the current agent woken with a completion message when the batch " +
                                      "finishes (subscribed before jobs are queued, so no race), then end the turn instead of polling. Use get-batch-status only for a one-off status check.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Builds the JSON schema the model fills in. Only items, sourceLanguage and
        /// targetLanguages are marked required. Store is described as required inside each item but
        /// is not marked so in the schema, and ExecuteAsync enforces it instead.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "items", new GptFunctionParameter
                        {
                            type = "array",
                            description = "Optional array of item descriptors. Use this when some items should include subitems.",
                            items = new ArrayItems
                            {
                                type = "object",
                                properties = new Dictionary<string, GptFunctionParameter>
                                {
                                    ["store"] = new GptFunctionParameter { type = "string", description = "Required exact content store identity." },
                                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Item ID (GUID) or item path" },
                                    ["includeSubitems"] = new GptFunctionParameter { type = "boolean", description = "Optional include descendants flag (default: false)" }
                                }
                            }
                        }
                    },
                    { "targetLanguages", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Array of exact language codes the content store declares (e.g. ['de-DE', 'fr-FR']). Do not shorten a regional code such as de-DE to de. Target page versions are created automatically." } },
                    { "sourceLanguage", new GptFunctionParameter { type = "string", description = "Required source locale code from the selected store." } },
                    { "provider", new GptFunctionParameter { type = "string", description = "Optional. Translation provider name (service name or display name). Default: 'AI'." } },
                    { "metadata", new GptFunctionParameter { type = "string", description = "Optional JSON string metadata passed through to the translation service (e.g., custom prompts in serviceCustomData)." } },
                    { "subscribeToCompletionTrigger", new GptFunctionParameter
                        {
                            type = "boolean",
                            description = "Optional, defaults to true when called by an agent. Subscribes the current agent to translation-batch-completed for the generated " +
                                          "batchId before jobs are queued, so the agent receives a completion message instead of having to poll get-batch-status. " +
                                          "Pass false only when the agent must not be woken when the batch finishes."
                        }
                    }
                },
                required = new List<string> { "items", "sourceLanguage", "targetLanguages" }
            });
        }

        /// <summary>
        /// An explicit value wins but is still gated by whether a trigger service exists; when the
        /// value is absent, agent context decides. Examples: (true, any, true) gives true, (null,
        /// true, false) gives false, (false, true, true) gives false, (null, false, true) gives
        /// false.
        /// </summary>
        public static bool ResolveSubscribeToCompletionTrigger(bool? requested, bool hasAgentContext, bool triggerServiceAvailable)
        {
            if (requested.HasValue)
                return requested.Value && triggerServiceAvailable;

            return hasAgentContext && triggerServiceAvailable;
        }

        /// <summary>
        /// Returns null for partial streamed arguments, an error result at the first failed check,
        /// and otherwise a message plus a JSON BatchTranslateResult. No translation runs here; only
        /// pending rows are written.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User user = null)
        {
            // Streaming calls arrive with partial args, so nothing is parsed or validated until
            // the final call.
            if (!isComplete)
            {
                return null;
            }

            var parsed = ParseFunctionArgs<BatchTranslateArgs>(args);
            if (parsed == null)
            {
                return new ToolCallResult { Error = "Invalid arguments" };
            }

            // Only the items array counts; a missing or null array yields an empty list and the
            // error below.
            var requestedItems = GetRequestedItems(parsed);
            if (requestedItems.Count == 0)
            {
                return new ToolCallResult { Error = "Either items is required and must contain at least one item" };
            }

            if (parsed.TargetLanguages == null || parsed.TargetLanguages.Count == 0)
            {
                return new ToolCallResult { Error = "targetLanguages is required and must contain at least one language" };
            }

            // An agent with an empty Guid id counts as no agent, because the subscription is keyed
            // by that id.
            var hasAgentContext = context?.Agent != null && context.Agent.Id != Guid.Empty;
            // An explicit true without an agent is rejected rather than silently downgraded, while
            // null falls through to the default rule.
            if (parsed.SubscribeToCompletionTrigger == true && !hasAgentContext)
            {
                return new ToolCallResult { Error = "Agent context is required when subscribeToCompletionTrigger is true." };
            }

            var subscribeToCompletionTrigger = ResolveSubscribeToCompletionTrigger(
                parsed.SubscribeToCompletionTrigger,
                hasAgentContext,
                _triggerService != null);

            var targetLanguages = new List<string>();

            // A blank provider becomes AI; the name is matched later by FindServiceByName, either
            // by service name or by display name.
            var providerName = string.IsNullOrWhiteSpace(parsed.Provider) ? "AI" : parsed.Provider;
            var requestedSourceLanguage = parsed.SourceLanguage;
            // Store is checked on every item here, so the validation loop below can pass
            // item.Store without null handling; a null entry in items also fails this check.
            if (string.IsNullOrWhiteSpace(requestedSourceLanguage)
                || requestedItems.Any(item => string.IsNullOrWhiteSpace(item?.Store)))
            {
                return new ToolCallResult { Error = "Every item requires store and an explicit sourceLanguage is required." };
            }
            var sourceLanguage = string.Empty;
            AgentTriggerSubscription completionSubscription = null;
            // Set once the pending rows are persisted. The catch block reads it to keep the
            // completion subscription when a later step throws, since the batch rows exist by
            // then.
            var failedAfterQueueing = false;

            // The normalized form, not the raw input, is used for store validation, the rows and
            // the result.
            if (!TranslationLanguageCodes.TryNormalize(requestedSourceLanguage, out sourceLanguage))
            {
                return new ToolCallResult { Error = $"Invalid sourceLanguage: {requestedSourceLanguage}" };
            }

            // A single bad target code rejects the whole call before any store validation or
            // queueing.
            foreach (var targetLanguage in parsed.TargetLanguages)
            {
                if (!TranslationLanguageCodes.TryNormalize(targetLanguage, out var normalizedTargetLanguage))
                {
                    return new ToolCallResult { Error = $"Invalid targetLanguage: {targetLanguage}" };
                }

                targetLanguages.Add(normalizedTargetLanguage);
            }

            try
            {
                // Validate each requested store against the source and target languages before any job starts.
                foreach (var targetLanguage in targetLanguages)
                {
                    // Checks every item's store for this language pair and keeps the first error
                    // only. With 2 targets and 3 items, up to 6 checks run, and the loop stops at
                    // the first failing target.
                    var validationError = requestedItems
                        .Select(item => TranslationLanguageValidation.GetError(item.Store, sourceLanguage, targetLanguage))
                        .FirstOrDefault(error => error != null);
                    if (validationError != null)
                    {
                        return new ToolCallResult { Error = validationError };
                    }
                }

                // Find translation service by name or display name
                var service = FindServiceByName(providerName);
                if (service == null)
                {
                    return new ToolCallResult { Error = $"Translation provider '{providerName}' not found." };
                }

                // Resolve items by explicit source-language coordinates only.
                var resolved = await ResolveItemsAsync(requestedItems, sourceLanguage, _itemExportFilters);
                if (resolved.Error != null)
                {
                    return new ToolCallResult { Error = resolved.Error };
                }

                var resolvedItems = resolved.ResolvedItems;

                // Queue (but do not start) translation jobs; workers pick up the pending rows later.
                var queuedJobs = new List<QueuedTranslationJob>();
                foreach (var sourceItem in resolvedItems)
                {
                    // A resolved source that is not readable aborts the entire batch, not just
                    // this item.
                    if (!TranslationRequestCoordinates.CanRead(sourceItem))
                    {
                        return new ToolCallResult { Error = "The source translation coordinate is unavailable or forbidden." };
                    }
                    foreach (var targetLanguage in targetLanguages)
                    {
                        // The target is the same store and item id in the target language. A
                        // missing target is skipped with a warning, so one absent language does
                        // not fail the batch.
                        var targetItem = TranslationRequestCoordinates.Resolve(sourceItem.StoreId, sourceItem.Id, targetLanguage);
                        if (targetItem == null)
                        {
                            TraceLog.Warn<BatchTranslateFunction>($"Target item not found for {ContentIdFormat.Braced(sourceItem.Id)} in language {targetLanguage}, skipping");
                            continue;
                        }
                        // Unlike a missing target, an unreadable or unwritable target fails the
                        // whole call. Write access is checked with the source and target languages
                        // and the target version.
                        if (!TranslationRequestCoordinates.CanRead(targetItem)
                            || !TranslationRequestCoordinates.CanWriteTarget(
                                targetItem.StoreId,
                                targetItem.Id,
                                sourceItem.LanguageName,
                                targetItem.LanguageName,
                                targetItem.Version))
                        {
                            return new ToolCallResult { Error = "The target translation coordinate is unavailable or forbidden." };
                        }

                        // A source/target pair already being translated is left out rather than
                        // queued twice, and it is not counted in ExpectedJobs.
                        if (_translationJobManager.IsJobRunning(sourceItem.StoreId, sourceItem.Id, targetLanguage))
                        {
                            TraceLog.Warn<BatchTranslateFunction>($"Translation already running for {ContentIdFormat.Braced(sourceItem.Id)} in {targetLanguage}, skipping");
                            continue;
                        }

                        queuedJobs.Add(new QueuedTranslationJob
                        {
                            SourceItem = sourceItem,
                            TargetItem = targetItem,
                            TargetLanguage = targetLanguage
                        });
                    }
                }

                // The Guid goes into the batch record and the pending rows. The normalized string
                // is used for the subscription filter, the message and the result.
                var batchId = Guid.NewGuid();
                var batchIdString = TranslationGuid.Normalize(batchId);
                // Counts pairs, not items. For example, 3 items into 2 languages with one pair
                // skipped gives 5.
                var expectedJobs = queuedJobs.Count;

                // If every pair was skipped (missing targets or running jobs), no batch record,
                // rows or subscription are created.
                if (expectedJobs == 0)
                {
                    return new ToolCallResult { Error = "No translation jobs could be created for the requested items and target languages." };
                }

                // Attribute the batch to the initiating user up front.
                EditSession session = context?.Session;
                // The account name is preferred over the user's name. Each must contain a
                // backslash and not be anonymous, so a session without such a user cannot queue a
                // batch.
                string initiatedByUser = ResolveBatchInitiatedByUser(session);
                if (string.IsNullOrWhiteSpace(initiatedByUser))
                {
                    return new ToolCallResult { Error = "Queued translation requires an authenticated user." };
                }

                // Subscribes before the batch and its rows exist, so completion cannot fire before
                // the agent listens. context.Agent and _triggerService are non-null here, because
                // the resolved flag needs a trigger service plus either agent context or an
                // explicit true, and an explicit true was already rejected without an agent.
                if (subscribeToCompletionTrigger)
                {
                    var filterJson = JsonConvert.SerializeObject(new TranslationBatchCompletionFilter
                    {
                        BatchId = batchIdString
                    });
                    completionSubscription = await _triggerService.SubscribeAsync(
                        context.Agent.Id,
                        "translation-batch-completed",
                        filterJson);
                }

                // Status starts as In Progress with ExpectedJobs set up front. Provider records
                // the matched service's Name even when the caller passed a display name, and
                // Metadata is stored as the raw string given.
                await _translationBatchManager.CreateBatchAsync(new TranslationBatch
                {
                    Id = batchId,
                    CreatedAtUtc = DateTime.UtcNow,
                    StartedAtUtc = DateTime.UtcNow,
                    InitiatedByUser = initiatedByUser,
                    InitiatorSessionId = context?.Session?.SessionId.ToString(),
                    Provider = service.Name,
                    Status = "In Progress",
                    ExpectedJobs = expectedJobs,
                    Metadata = parsed.Metadata
                });

                // Persist one pending row per queued job.
                await _translationQueueManager.CreatePendingRowsAsync(batchId, queuedJobs.Select(queuedJob => new PendingTranslationRow
                {
                    Store = queuedJob.SourceItem.StoreId,
                    ItemId = queuedJob.SourceItem.Id,
                    SourceLanguage = sourceLanguage,
                    TargetLanguage = queuedJob.TargetLanguage,
                    Metadata = parsed.Metadata
                }));
                // From here on, a failure keeps the subscription, because the rows are already
                // written and may be processed.
                failedAfterQueueing = true;
                // Wakes workers only if a queue service was injected; the rows are already written
                // either way.
                _translationQueueService?.SignalWorkAvailable();

                // Items lists every resolved item, including expanded descendants, with ids in D
                // format (hyphenated, no braces). The subscription flag reflects whether a
                // subscription object was actually returned.
                var result = new BatchTranslateResult
                {
                    Id = batchId,
                    BatchId = batchIdString,
                    ExpectedJobs = expectedJobs,
                    Items = resolvedItems.Select(i => new BatchTranslateItemArg { Store = i.StoreId, ItemId = i.Id.ToString("D") }).ToList(),
                    TargetLanguages = targetLanguages.ToList(),
                    SourceLanguage = sourceLanguage,
                    Provider = service.Name,
                    SubscribedToCompletionTrigger = completionSubscription != null,
                    CompletionTriggerSubscriptionId = completionSubscription?.Id
                };

                // For example: 5 jobs for 3 items in 2 languages when one pair was skipped.
                return new ToolCallResult
                {
                    Message = $"Batch translation started: {batchIdString} ({expectedJobs} jobs for {resolvedItems.Count} items in {targetLanguages.Count} languages)",
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch (Exception ex)
            {
                // The subscription is rolled back only if the failure happened before the rows
                // were persisted. A failing unsubscribe is swallowed, so the returned error
                // reflects the original exception.
                if (completionSubscription != null && !failedAfterQueueing)
                {
                    try
                    {
                        await _triggerService.UnsubscribeAsync(completionSubscription.Id);
                    }
                    catch
                    {
                        // Preserve the original batch start failure.
                    }
                }
                // Logs the full exception, while only its message is returned as the tool error.
                TraceLog.Error<BatchTranslateFunction>("Error starting batch translation", ex);
                return new ToolCallResult { Error = $"Failed to start batch translation: {ex.Message}" };
            }
        }

        /// <summary>
        /// Outside supervised mode, nothing needs approval. In supervised mode, approval is skipped
        /// only when every resolved item is in the agent's edit write scope and no subtree
        /// expansion had to be left out. Any exception falls back to Required.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // Unlike ExecuteAsync, this runs on partial args too, so incomplete input yields
            // PendingApproval rather than a verdict; GetRequestedItems tolerates a null parsed.
            var parsed = ParseFunctionArgs<BatchTranslateArgs>(args);
            var requestedItems = GetRequestedItems(parsed);
            if (parsed == null || requestedItems.Count == 0 || parsed.TargetLanguages == null || parsed.TargetLanguages.Count == 0)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.PendingApproval,
                    Summary = "Awaiting items and targetLanguages to evaluate approval."
                };
            }

            try
            {
                var isAgentOperated = true;
                // If any item asks for subitems in a store for which
                // ContractBrowseTree.ListsInPages is true, approval is forced. Those items are
                // then resolved without subitems, which only feeds the count in the summary.
                if (requestedItems.Any(item => item != null && item.IncludeSubitems && ContractBrowseTree.ListsInPages(item.Store)))
                {
                    isAgentOperated = false;
                }
                // A resolution error yields an empty list rather than a failure. The raw
                // sourceLanguage is used here, not the normalized code used by ExecuteAsync.
                var resolvedItems = TryResolveItems(
                    requestedItems.Select(item => item != null && item.IncludeSubitems && ContractBrowseTree.ListsInPages(item.Store) ? WithoutSubitems(item) : item).ToList(),
                    parsed.SourceLanguage,
                    _itemExportFilters,
                    out var items,
                    out _)
                    ? items
                    : new List<TranslationItem>();
                // An empty resolution cannot prove scope, so it requires approval.
                isAgentOperated = isAgentOperated && resolvedItems.Count > 0;
                foreach (var item in resolvedItems)
                {
                    // Each item is checked against the agent's edit scope by its D-format id and
                    // store; a single miss requires approval.
                    if (item == null || !IsInAgentWriteScope(context, item.Id.ToString("D"), item.StoreId, "edit"))
                    {
                        isAgentOperated = false;
                    }
                }

                if (isAgentOperated)
                {
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                var targetLanguages = string.Join(", ", parsed.TargetLanguages);
                // Counts resolved items, including descendants, when any resolved; otherwise it
                // uses the number requested.
                var affectedItemCount = resolvedItems.Count > 0 ? resolvedItems.Count : requestedItems.Count;

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will translate {affectedItemCount} item(s) into {parsed.TargetLanguages.Count} language(s) ({targetLanguages}) and write changes.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // Any exception from resolution or scope checks still produces a Required verdict,
                // with a generic summary.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will batch translate items and write translated fields.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Copies the items list so callers always get a non-null list, even for null args. Null
        /// entries are kept and rejected later during resolution.
        /// </summary>
        private static List<BatchTranslateItemArg> GetRequestedItems(BatchTranslateArgs parsed)
        {
            var requested = new List<BatchTranslateItemArg>();
            if (parsed?.Items != null)
            {
                requested.AddRange(parsed.Items);
            }

            return requested;
        }

        /// <summary>
        /// Synchronous wrapper over ResolveItemsAsync for GetApprovalInfo, which is not async. It
        /// returns true exactly when no error was reported, and the partial list is still set on
        /// failure.
        /// </summary>
        internal static bool TryResolveItems(
            IEnumerable<BatchTranslateItemArg> requestedItems,
            string language,
            IEnumerable<IItemExportFilter> itemExportFilters,
            out List<TranslationItem> resolvedItems,
            out string error)
        {
            var resolved = ListingBridge.Wait(ResolveItemsAsync(requestedItems, language, itemExportFilters));
            resolvedItems = resolved.ResolvedItems;
            error = resolved.Error;
            return error is null;
        }

        /// <summary>
        /// A copy with IncludeSubitems off, used so that approval resolution does not walk paged
        /// subtrees.
        /// </summary>
        private static BatchTranslateItemArg WithoutSubitems(BatchTranslateItemArg item)
            => new BatchTranslateItemArg
            {
                Store = item.Store,
                ItemId = item.ItemId,
                IncludeSubitems = false
            };

        /// <summary>
        /// Resolves requested entries in order and stops at the first failure, returning what was
        /// resolved so far along with the error. Duplicates by store and id are kept once in
        /// first-seen order, whether they come from repeated requests or overlapping subtrees.
        /// Example: item A with includeSubitems whose child B is also requested later yields A,
        /// then its descendants including B, and the explicit B is dropped.
        /// </summary>
        internal static async Task<(List<TranslationItem> ResolvedItems, string Error)> ResolveItemsAsync(
            IEnumerable<BatchTranslateItemArg> requestedItems,
            string language,
            IEnumerable<IItemExportFilter> itemExportFilters)
        {
            var resolvedItems = new List<TranslationItem>();
            var exportFilters = itemExportFilters ?? Enumerable.Empty<IItemExportFilter>();
            // A blank language fails before any lookup, which also means the null branch of the
            // not-found message below is not reached.
            if (string.IsNullOrWhiteSpace(language))
            {
                return (resolvedItems, "An explicit source language is required.");
            }
            var seenItemIds = new HashSet<(string StoreId, Guid ItemId)>();

            foreach (var requested in requestedItems ?? Enumerable.Empty<BatchTranslateItemArg>())
            {
                // A null entry, or one missing store or itemId, stops resolution; the message
                // names only itemId.
                if (requested == null || string.IsNullOrWhiteSpace(requested.Store) || string.IsNullOrWhiteSpace(requested.ItemId))
                {
                    return (resolvedItems, "Each items entry must include itemId.");
                }

                var item = ResolveItem(requested.Store, requested.ItemId, language, out var refusal);
                if (item == null)
                {
                    // The source-language variant of the message is used here, with the refusal
                    // message appended when path resolution supplied one.
                    return (resolvedItems, (language is null ? $"Item not found: {requested.ItemId}" : $"Item not found (source language '{language}'): {requested.ItemId}") + (refusal is null ? string.Empty : $" ({refusal.Message})"));
                }

                // The root is added before its descendants, so it precedes them in the result.
                AddResolvedItem(resolvedItems, seenItemIds, item);

                if (requested.IncludeSubitems)
                {
                    List<TranslationItem> descendants;
                    try
                    {
                        descendants = await ResolveDescendantsAsync(item, exportFilters);
                    }
                    catch (ContentSubtreeRefusedException subtreeRefusal)
                    {
                        return (resolvedItems, subtreeRefusal.Message);
                    }

                    foreach (var descendant in descendants)
                    {
                        AddResolvedItem(resolvedItems, seenItemIds, descendant);
                    }
                }
            }

            return (resolvedItems, null);
        }

        /// <summary>
        /// Identifiers that parse as a GUID resolve directly by id, and anything else is treated as
        /// a path. The refusal is set only on the path route.
        /// </summary>
        private static TranslationItem ResolveItem(string store, string identifier, string language, out ContentPathRefusal refusal)
        {
            refusal = null;

            var normalized = identifier?.Trim();
            // Trim('{', '}') strips braces from both ends, so a braced GUID parses the same as a
            // bare one.
            var isGuid = Guid.TryParse(normalized?.Trim('{', '}'), out var itemId);

            if (!isGuid)
            {
                return ResolvePath(store, normalized, language, out refusal);
            }

            return TranslationRequestCoordinates.Resolve(store, itemId, language);
        }

        private static void AddResolvedItem(
            List<TranslationItem> resolvedItems,
            HashSet<(string StoreId, Guid ItemId)> seenItemIds,
            TranslationItem item)
        {
            if (item == null)
            {
                return;
            }

            // HashSet.Add returns false for a (store, id) pair already seen, which drops the
            // duplicate while the list keeps first-seen order.
            if (!seenItemIds.Add((item.StoreId, item.Id)))
            {
                return;
            }

            resolvedItems.Add(item);
        }

        /// <summary>
        /// Looks the path up in the store and language, then re-resolves the found id through the
        /// same coordinate lookup used for GUIDs, so both routes return the same item shape. The
        /// refusal is passed out even when nothing was found.
        /// </summary>
        private static TranslationItem ResolvePath(string store, string path, string language, out ContentPathRefusal refusal)
        {
            var answer = ContractStructureReads.ResolvePathAnswer(store, path, language);
            refusal = answer.Refusal;
            var content = answer.Reference;
            return content is null
                ? null
                : TranslationRequestCoordinates.Resolve(store, content.ItemId, language);
        }

        /// <summary>
        /// A depth-first walk with an explicit stack of child ids, all in the root's store and
        /// language, with the per-store budget passed to every child listing. A node matched by the
        /// export filters is skipped along with its whole subtree, because its children are never
        /// pushed. A node that fails to resolve is left out, but its children are still walked.
        /// </summary>
        private static async Task<List<TranslationItem>> ResolveDescendantsAsync(TranslationItem root, IEnumerable<IItemExportFilter> filters)
        {
            var budget = ContractBrowseTree.SubtreeBudgetFor(root.StoreId);
            var result = new List<TranslationItem>();
            // Seeding with the root means a child listing that leads back to the root does not
            // re-add it.
            var seen = new HashSet<Guid>{ root.Id };
            var pending = new Stack<Guid>(await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, root.Id, budget));

            while (pending.Count > 0)
            {
                var nodeId = pending.Pop();
                // Duplicates can sit on the stack, but the check at pop time processes each id
                // once.
                if (!seen.Add(nodeId))
                {
                    continue;
                }

                var item = TranslationRequestCoordinates.Resolve(root.StoreId, nodeId, root.LanguageName);
                if (item != null && ItemExportTraversal.ShouldSkipCoordinate(item.ToExportCoordinate(), filters))
                {
                    continue;
                }
                // Children are pushed before the item is added, and the stack pops the last-pushed
                // id first, so siblings come out in reverse listing order.
                foreach (var childId in await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, nodeId, budget))
                {
                    pending.Push(childId);
                }

                if (item != null)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Find a translation service by name (service name or display name).
        /// </summary>
        private ITranslationService FindServiceByName(string name)
        {
            // A blank name or a missing service list finds nothing, which ExecuteAsync reports as
            // provider not found.
            if (string.IsNullOrWhiteSpace(name) || _translationServices == null)
            {
                return null;
            }

            // First, try to match by service name
            var service = _translationServices.FirstOrDefault(s => s.Name == name);
            if (service != null)
            {
                return service;
            }

            // Then, try to match by display name via provider config
            foreach (var svc in _translationServices)
            {
                var config = _translationProviders?.Get(svc.Name);
                var displayName = config?.GetField("Display Name");
                if (!string.IsNullOrEmpty(displayName) && displayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return svc;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when neither name is usable, which ExecuteAsync turns into an
        /// authentication error.
        /// </summary>
        private static string ResolveBatchInitiatedByUser(EditSession session)
        {
            var accountName = session?.AccountName;
            if (IsUsableUserName(accountName))
            {
                return accountName;
            }

            return IsUsableUserName(session?.User?.Name) ? session.User.Name : null;
        }

        /// <summary>
        /// A name counts only if it is non-blank, not anonymous per AccountNames, and contains a
        /// backslash. The blank check short-circuits first, so Contains never runs on null.
        /// </summary>
        private static bool IsUsableUserName(string userName)
            => !IsAnonymousUser(userName) && userName.Contains("\\");

        private static bool IsAnonymousUser(string userName)
        {
            return string.IsNullOrWhiteSpace(userName) ||
                Ixrovik.Users.AccountNames.IsAnonymous(userName);
        }

        /// <summary>
        /// Used both for incoming item descriptors and for the Items echoed in the result, where
        /// ItemId is a D-format GUID and IncludeSubitems stays false.
        /// </summary>
        public class BatchTranslateItemArg
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("store")]
            public string Store { get; set; }

            [JsonProperty("includeSubitems")]
            public bool IncludeSubitems { get; set; }
        }

        /// <summary>
        /// SubscribeToCompletionTrigger is nullable so that an omitted value can be told apart from
        /// an explicit false.
        /// </summary>
        public class BatchTranslateArgs
        {
            [JsonProperty("items")]
            public List<BatchTranslateItemArg> Items { get; set; }

            [JsonProperty("targetLanguages")]
            public List<string> TargetLanguages { get; set; }

            [JsonProperty("sourceLanguage")]
            public string SourceLanguage { get; set; }

            [JsonProperty("provider")]
            public string Provider { get; set; }

            [JsonProperty("metadata")]
            public string Metadata { get; set; }

            [JsonProperty("subscribeToCompletionTrigger")]
            public bool? SubscribeToCompletionTrigger { get; set; }
        }

        public class BatchTranslateResult
        {
            /// <summary>
            /// Id and BatchId carry the same batch, as a Guid and as its normalized string.
            /// </summary>
            [JsonProperty("id")]
            public Guid Id { get; set; }

            [JsonProperty("batchId")]
            public string BatchId { get; set; }

            [JsonProperty("expectedJobs")]
            public int ExpectedJobs { get; set; }

            [JsonProperty("items")]
            public List<BatchTranslateItemArg> Items { get; set; }

            [JsonProperty("targetLanguages")]
            public List<string> TargetLanguages { get; set; }

            [JsonProperty("sourceLanguage")]
            public string SourceLanguage { get; set; }

            [JsonProperty("provider")]
            public string Provider { get; set; }

            [JsonProperty("subscribedToCompletionTrigger")]
            public bool SubscribedToCompletionTrigger { get; set; }

            /// <summary>
            /// Null when no subscription was made.
            /// </summary>
            [JsonProperty("completionTriggerSubscriptionId")]
            public Guid? CompletionTriggerSubscriptionId { get; set; }
        }

        /// <summary>
        /// One queued (not yet started) translation job: the current source coordinate
        /// paired with its selected target coordinate.
        /// </summary>
        private class QueuedTranslationJob
        {
            public TranslationItem SourceItem { get; set; }
            public TranslationItem TargetItem { get; set; }
            /// <summary>
            /// The normalized code, which is what gets written into the pending row.
            /// </summary>
            public string TargetLanguage { get; set; }
        }
    }
}
