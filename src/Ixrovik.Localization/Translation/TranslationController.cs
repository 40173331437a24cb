/*
 * Exposes the HTTP endpoints behind batch translation: queuing new batches and retries, listing
 * and inspecting batches and their jobs, aborting work, subscribing sessions to batch
 * notifications, discovering item trees, streaming subitem counts and suggesting batch names. A
 * request to queue work is validated and expanded into seed items times language mappings, then
 * written to a durable queue through TranslationQueueManager; the method itself does no
 * translating and only signals the queue service. The batch read endpoints share one visibility
 * chain: CanViewBatch decides whether the caller may see a batch at all, and
 * CanReadBatchCoordinates then requires read access to the items and languages the batch touches.
 * Notifications go through the process-wide BatchNotificationManager.Shared instance, so initiator
 * registrations, completion resets and subscriptions made here are seen by every request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixrovik.Localization.Translation;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Ixrovik.Export;
using Ixrovik.Operations;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Persistence;
using Ixrovik.Security;
using Ixrovik.Server.Web.Mvc;
using Ixrovik.Settings;
using Ixrovik.Settings.Extensions;
using Ixrovik.Users;
using Ixrovik.Extensions;
using Ixrovik.Utils;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Localization.Translation.Extensions;
using Ixrovik.Localization.Translation.Models;
using TranslationRecord = Ixrovik.Localization.Translation.TranslationRecord;
using HttpGetAttribute = System.Web.Mvc.HttpGetAttribute;
using HttpPostAttribute = System.Web.Mvc.HttpPostAttribute;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Disabling session state means ASP.NET does not take the per-session lock, so long-running
    /// calls such as the subitem count stream do not serialize other requests from the same browser
    /// session.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class TranslationController : BaseController
    {
        private readonly ITranslator _translator;
        private readonly TranslationJobManager _translationJobManager;
        private readonly TranslationManager _translationManager;
        private readonly EditSessions _editSessions;
        private readonly IEnumerable<ITranslationService> _translationServices;
        private readonly TranslationServiceRegistry _registry;
        private readonly ITraceLog _traceLog;
        private readonly TranslationSettings _translationSettings;
        private readonly ITranslationProviderStore _translationProviders;
        private readonly SqlRetryHelper _sqlRetryHelper;
        private readonly IEnumerable<IItemExportFilter> _itemExportFilters;
        /// <summary>
        /// Writes and updates durable queue rows and batches; when none is injected, a default
        /// instance built on the trace log is used.
        /// </summary>
        private readonly TranslationQueueManager _translationQueueManager;
        /// <summary>
        /// May be null; every use goes through a null-conditional call, so without it work is still
        /// queued but no wake-up signal is sent.
        /// </summary>
        private readonly TranslationQueueService _translationQueueService;
        /// <summary>
        /// Supplies the current subject, used for the administrator check and as the fallback user
        /// name; the constructor refuses a null value.
        /// </summary>
        private readonly IContentSubjectResolver _subjects;
        /// <summary>
        /// Decides whether a user who is neither an administrator nor a limited preview user may
        /// see every batch; it is resolved once in the constructor and is never null afterwards.
        /// </summary>
        private readonly ITranslationBatchVisibilityPolicy _batchVisibilityPolicy;

        public TranslationController(
            ITranslator translator,
            TranslationJobManager translationJobManager,
            TranslationManager translationManager,
            EditSessions editSessions,
            IEnumerable<ITranslationService> translationServices,
            TranslationServiceRegistry registry,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            TranslationSettings translationSettings,
            ITranslationProviderStore translationProviders,
            IEnumerable<IItemExportFilter> itemExportFilters,
            TranslationQueueManager translationQueueManager = null,
            TranslationQueueService translationQueueService = null,
            IContentSubjectResolver subjects = null,
            ITranslationBatchVisibilityPolicy batchVisibilityPolicy = null)
        {
            // The policy falls back in order: the injected one, then one registered with the
            // global service locator, and finally a CollaborativeTranslationBatchVisibilityPolicy,
            // so the field always holds an instance.
            _batchVisibilityPolicy = batchVisibilityPolicy
                ?? DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(ITranslationBatchVisibilityPolicy)) as ITranslationBatchVisibilityPolicy
                ?? new CollaborativeTranslationBatchVisibilityPolicy();
            _translator = translator;
            _translationServices = translationServices;
            _translationJobManager = translationJobManager;
            _translationManager = translationManager;
            _editSessions = editSessions;
            _registry = registry;
            _traceLog = traceLog;
            _translationSettings = translationSettings;
            _translationProviders = translationProviders;
            _sqlRetryHelper = new SqlRetryHelper(traceLog);
            // A null filter list becomes empty, so the discovery traversals can pass it to
            // ItemExportTraversal without further checks.
            _itemExportFilters = itemExportFilters ?? Enumerable.Empty<IItemExportFilter>();
            _translationQueueManager = translationQueueManager ?? new TranslationQueueManager(traceLog);
            _translationQueueService = translationQueueService;
            // Although the parameter defaults to null, a controller built without a subject
            // resolver fails here with ArgumentNullException.
            _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        }
        
        /// <summary>
        /// JSON-only endpoint: the request body is bound by the JSON model binder.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RequestBatchTranslation(
            [JsonModelBinder] BatchTranslationRequest request)
        {
            // The checks run in a fixed order, each returning early: authorization, body present,
            // at least one mapping, at least one item, and a provider name. Sessions, the provider
            // lookup and the notification manager are touched only after all of these pass.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (request == null)
            {
                _traceLog.Error("RequestBatchTranslation called with null request");
                return ErrorResult(HttpStatusCode.BadRequest, "Request body is required. Please ensure you are sending a valid JSON payload.");
            }
            
            if (request.LanguageMappings == null || request.LanguageMappings.Count == 0)
            {
                _traceLog.Warn("RequestBatchTranslation: Missing or empty LanguageMappings");
                return ErrorResult(HttpStatusCode.BadRequest, "At least one language mapping (source to target language) is required.");
            }
            
            if (request.Items == null || request.Items.Count == 0)
            {
                _traceLog.Warn("RequestBatchTranslation: Missing or empty ItemIds");
                return ErrorResult(HttpStatusCode.BadRequest, "At least one item ID is required for translation.");
            }

            if (string.IsNullOrEmpty(request.Provider))
            {
                _traceLog.Warn("RequestBatchTranslation: Missing Provider");
                return ErrorResult(HttpStatusCode.BadRequest, "Translation provider is required.");
            }

            var batchId = Guid.NewGuid();
            // A blank BatchId keeps the freshly generated GUID. A supplied value replaces it when
            // it parses, so a client can choose its own batch id. A supplied value that does not
            // parse is rejected rather than replaced.
            if (!string.IsNullOrWhiteSpace(request.BatchId) && !TranslationGuid.TryParse(request.BatchId, out batchId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, $"Invalid batch ID format: '{request.BatchId}' is not a valid GUID.");
            }
            // The normalized string form is used only in the log messages of this method.
            var batchIdString = TranslationGuid.Normalize(batchId);
            _traceLog.Debug($"RequestBatchTranslation: Starting batch {batchIdString} with {request.Items.Count} items and {request.LanguageMappings.Count} language mappings");
            
            // Create the batch response
            var batchResponse = new BatchTranslationResponse
            {
                Id = batchId,
                Started = new List<BatchTranslationResult>(),
                Skipped = new List<BatchTranslationError>()
            };

            // The session for the request's SessionId is fetched or added; its account or user
            // then identifies who started the batch.
            var session = _editSessions.GetOrAddSession(request.SessionId);
            var initiatedByUser = ResolveBatchInitiatedByUser(session); // captured at request-time for post-batch notification

            // Only a non-anonymous name containing a backslash counts as a user here, so a request
            // from an anonymous or unqualified session is refused with 403 before any queue work.
            if (string.IsNullOrWhiteSpace(initiatedByUser))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Queued translation requires a signed-in user.");
            }

            // The provider is matched by its service name or, failing that, by the display name
            // configured in its settings.
            if (FindServiceByName(request.Provider) == null)
            {
                _traceLog.Error($"RequestBatchTranslation: Translation provider '{request.Provider}' not found for batch {batchIdString}");
                return ErrorResult(HttpStatusCode.BadRequest, $"Translation provider '{request.Provider}' not found. Please check your translation provider configuration.");
            }

            var batchNotificationManager = BatchNotificationManager.Shared;
            // Registration with the shared notification manager happens before item and mapping
            // validation, so it has already been recorded when a later check in this method
            // returns an error.
            batchNotificationManager.RegisterBatchInitiator(batchId, session?.SessionId.ToString());

            var seedItems = new List<TranslationSeedItem>();
            foreach (var item in request.Items)
            {
                var itemIdString = item?.ItemId;
                // An item id is accepted with or without surrounding braces and whitespace, but it
                // needs a store and must not be the empty GUID. An invalid item produces one skip
                // entry per requested mapping, valid or not; for example, one bad item with two
                // mappings yields two entries.
                if (string.IsNullOrWhiteSpace(item?.Store) || !System.Guid.TryParse(itemIdString?.Trim().Trim('{', '}'), out var parsedItemId) || parsedItemId == System.Guid.Empty)
                {
                    foreach (var mapping in request.LanguageMappings)
                    {
                        batchResponse.Skipped.Add(new BatchTranslationError
                        {
                            Store = item?.Store,
                            ItemId = itemIdString,
                            TargetLanguage = mapping?.TargetLanguage ?? "unknown",
                            Error = $"Invalid item ID format: '{itemIdString}' is not a valid item ID"
                        });
                    }
                    continue;
                }

                // Only parsed GUIDs go forward; the original string form is kept just for skip
                // reporting.
                seedItems.Add(new TranslationSeedItem { Store = item.Store, ItemId = parsedItemId });
            }

            var validMappings = new List<LanguageMapping>();
            foreach (var mapping in request.LanguageMappings)
            {
                // A mapping needs both language codes present and normalizable. A bad mapping adds
                // one skip per request item, including items already skipped above, so an invalid
                // item under an invalid mapping is reported by both loops.
                if (string.IsNullOrWhiteSpace(mapping?.SourceLanguage) || string.IsNullOrWhiteSpace(mapping.TargetLanguage) ||
                    !TranslationLanguageCodes.TryNormalize(mapping.SourceLanguage, out _) || !TranslationLanguageCodes.TryNormalize(mapping.TargetLanguage, out _))
                {
                    foreach (var item in request.Items)
                    {
                        var itemIdString = item?.ItemId;
                        batchResponse.Skipped.Add(new BatchTranslationError { Store = item?.Store, ItemId = itemIdString, TargetLanguage = mapping?.TargetLanguage ?? "unknown", Error = "Both source and target language must be valid language codes." });
                    }
                    continue;
                }
                // Validity is checked against each valid seed item's store, and the first non-null
                // error rejects the mapping for every item. With no valid seed items there is
                // nothing to check, and the mapping is kept.
                var languageError = seedItems.Select(item => GetLanguageError(item.Store, mapping.SourceLanguage, mapping.TargetLanguage)).FirstOrDefault(error => error != null);
                if (languageError != null)
                {
                    foreach (var item in request.Items)
                    {
                        var itemIdString = item?.ItemId;
                        batchResponse.Skipped.Add(new BatchTranslationError { Store = item?.Store, ItemId = itemIdString, TargetLanguage = mapping.TargetLanguage, Error = languageError });
                    }
                    continue;
                }

                validMappings.Add(mapping);
            }

            // Duplicate (store, item) pairs collapse to their first occurrence, so the same item
            // sent twice becomes one set of jobs and produces no extra skip entry.
            seedItems = seedItems.GroupBy(item => (item.Store, item.ItemId)).Select(group => group.First()).ToList();
            var isExcludedType = ExcludedContentTypeTest();
            if (validMappings.Count > 0)
            {
                // Exclusion is judged by resolving each item in the first valid mapping's source
                // language only. The ToList call fixes the matching items before the loop body
                // runs, which is needed because removing from seedItems while enumerating it
                // directly would throw.
                foreach (var item in seedItems.Where(item =>
                {
                    var coordinate = TranslationLanguageCodes.TryNormalize(validMappings[0].SourceLanguage, out var sourceLanguage)
                        ? TranslationRequestCoordinates.Resolve(item.Store, item.ItemId, sourceLanguage, null)
                        : null;

                    return coordinate != null && isExcludedType(coordinate);
                }).ToList())
                {
                    seedItems.Remove(item);
                    foreach (var mapping in validMappings)
                        batchResponse.Skipped.Add(new BatchTranslationError { Store = item.Store, ItemId = ContentIdFormat.Braced(item.ItemId), TargetLanguage = mapping.TargetLanguage, Error = "Its content type is excluded from translation." });
                }
            }
            // Permission is checked for every remaining item and mapping pair; a single forbidden
            // pair rejects the whole request with 403, and nothing is queued.
            foreach (var item in seedItems)
                foreach (var mapping in validMappings)
                    if (!CanTranslate(item.Store, item.ItemId, mapping.SourceLanguage, mapping.TargetLanguage))
                        return ErrorResult(HttpStatusCode.Forbidden, "The selected translation coordinates are unavailable or forbidden.");

            // The job count is the cross product; for example, 3 seed items and 2 mappings give 6
            // expected jobs.
            var expectedJobs = seedItems.Count * validMappings.Count;
            if (expectedJobs == 0)
            {
                // When every item or every mapping was skipped, a batch row is still written
                // directly as Completed with zero jobs and a completion notification is sent, so
                // waiting clients see the batch finish; the response still carries the skip list.
                await new TranslationBatchManager().CreateBatchAsync(new TranslationBatch
                {
                    Id = batchId,
                    CreatedAtUtc = DateTime.UtcNow,
                    StartedAtUtc = DateTime.UtcNow,
                    InitiatedByUser = initiatedByUser,
                    InitiatorSessionId = session?.SessionId.ToString(),
                    Provider = request.Provider,
                    Status = "Completed",
                    ExpectedJobs = 0,
                    Metadata = request.BatchMetadata
                });
                await batchNotificationManager.NotifyBatchCompletedAsync(batchId, 0, 0, 0,
                    session?.SessionId.ToString(), initiatedByUser, request.Provider, request.BatchMetadata, "TranslationController.RequestBatchTranslation");
                return JsonResult(batchResponse);
            }

            // Durable batches never translate inline. They are acknowledged once the row queue exists;
            // the queue service then picks up the work.
            try
            {
                // The batch row, the seed items and the serialized mappings are handed over in one
                // call, and the queue manager expands them into jobs.
                await _translationQueueManager.CreateBatchQueueAsync(new TranslationBatch
                {
                    Id = batchId,
                    CreatedAtUtc = DateTime.UtcNow,
                    StartedAtUtc = DateTime.UtcNow,
                    InitiatedByUser = initiatedByUser,
                    InitiatorSessionId = session?.SessionId.ToString(),
                    Provider = request.Provider,
                    Status = "In Progress",
                    ExpectedJobs = expectedJobs,
                    Metadata = request.BatchMetadata
                }, seedItems, TranslationQueueService.SerializeLanguageMappings(validMappings));
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Failed to create durable translation queue for batch {batchIdString}: {ex.Message}", ex);
                // Any failure while creating the queue returns 400 with a generic message; the
                // exception detail goes only to the trace log.
                return ErrorResult(HttpStatusCode.BadRequest, "Failed to create durable translation queue.");
            }

            // Because the signal comes after the queue write, the queue service is woken only once
            // the rows are in place.
            _translationQueueService?.SignalWorkAvailable();
            _traceLog.Info($"RequestBatchTranslation: Durable batch {batchIdString} queued with {expectedJobs} requested jobs");
            return JsonResult(batchResponse);
        }

        [HttpPost]
        public async Task<ActionResult> RetryBatchTranslation([FromBody] RetryBatchTranslationRequest request)
        {
            // The retry checks run before any lookup: the body, the session id and the source
            // batch id must all be present, and null entries in Jobs are dropped before the
            // at-least-one check.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Request body is required.");
            }

            if (request.SessionId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "SessionId is required.");
            }

            if (request.SourceBatchId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "SourceBatchId is required.");
            }

            var jobs = (request.Jobs ?? new List<RetryBatchTranslationJobRequest>())
                .Where(job => job != null)
                .ToList();

            if (jobs.Count == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "At least one retry job is required.");
            }

            // Only a caller who started the source batch, or an administrator, may retry it.
            var sourceBatch = await new TranslationBatchManager().GetBatchAsync(request.SourceBatchId);
            if (sourceBatch == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, $"Source batch '{request.SourceBatchId}' was not found.");
            }
            if (!CanManageBatch(sourceBatch))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You can only retry translation batches you started.");
            }

            // An explicit provider wins; otherwise the retry reuses the provider recorded on the
            // source batch. Either way it must still resolve to a registered service.
            var provider = !string.IsNullOrWhiteSpace(request.Provider)
                ? request.Provider
                : sourceBatch.Provider;

            if (string.IsNullOrWhiteSpace(provider))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Retry provider could not be resolved from the source batch.");
            }

            if (FindServiceByName(provider) == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, $"Translation provider '{provider}' not found.");
            }

            // A connected session is preferred and a known but disconnected session is used next;
            // a null result later leaves no usable initiator and ends in 403.
            var session = _editSessions.GetConnectedSessionIfExists(request.SessionId) ?? _editSessions.GetSessionIfExists(request.SessionId);
            // All records of the source batch are loaded once and then searched for each job.
            var sourceRecords = await _translationManager.ListBatchTranslations(request.SourceBatchId);
            // Retries are queued back into the source batch, so RetryBatchId carries the same id.
            var response = new RetryBatchTranslationResponse
            {
                SourceBatchId = request.SourceBatchId,
                RetryBatchId = request.SourceBatchId,
                Provider = provider,
            };
            var retryRows = new List<RetryTranslationRow>();
            var metadataByLogicalKey = new Dictionary<Guid, RetryBatchTranslationJobRequest>();
            var selectedSourceIds = new HashSet<Guid>();

            foreach (var job in jobs)
            {
                // Each job must match a record whose status is Error, compared ignoring case.
                // Anything else, including a job that matched no record, is skipped, with a
                // message that tells the two cases apart.
                var sourceRecord = ResolveRetrySourceRecord(sourceRecords, job);
                if (sourceRecord == null || !string.Equals(sourceRecord.Status, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    response.Skipped.Add(new RetryBatchTranslationSkippedJob
                    {
                        SourceTranslationId = job.SourceTranslationId,
                        Store = job.Store,
                        ItemId = job.ItemId,
                        SourceLanguage = job.SourceLanguage,
                        TargetLanguage = job.TargetLanguage,
                        Error = sourceRecord == null ? "Could not find the original failed translation job in the source batch." : "Only failed translations can be retried."
                    });
                    continue;
                }

                // Two jobs pointing at the same record are reduced to the first; later ones are
                // reported as duplicates.
                if (!selectedSourceIds.Add(sourceRecord.Id))
                {
                    response.Skipped.Add(new RetryBatchTranslationSkippedJob
                    {
                        SourceTranslationId = sourceRecord.Id,
                        Store = sourceRecord.Store,
                        ItemId = sourceRecord.ItemId.ToString("D").ToLowerInvariant(),
                        SourceLanguage = sourceRecord.SourceLanguage,
                        TargetLanguage = sourceRecord.TargetLanguage,
                        Error = "Duplicate retry job request."
                    });
                    continue;
                }

                // The stored languages must normalize; the normalized forms are what the language
                // check, the permission check and the remembered coordinates use.
                if (string.IsNullOrWhiteSpace(sourceRecord.SourceLanguage) || string.IsNullOrWhiteSpace(sourceRecord.TargetLanguage) ||
                    !TranslationLanguageCodes.TryNormalize(sourceRecord.SourceLanguage, out var sourceLanguage) ||
                    !TranslationLanguageCodes.TryNormalize(sourceRecord.TargetLanguage, out var targetLanguage))
                {
                    response.Skipped.Add(new RetryBatchTranslationSkippedJob
                    {
                        SourceTranslationId = sourceRecord.Id,
                        Store = sourceRecord.Store,
                        ItemId = sourceRecord.ItemId.ToString("D").ToLowerInvariant(),
                        SourceLanguage = sourceRecord.SourceLanguage,
                        TargetLanguage = sourceRecord.TargetLanguage,
                        Error = "ItemId, SourceLanguage, and TargetLanguage must be valid for retry."
                    });
                    continue;
                }

                // Both checks run. When permission fails, its message replaces any language error,
                // so the skip reason is the coordinate one.
                var languageError = GetLanguageError(sourceRecord.Store, sourceLanguage, targetLanguage);
                if (!CanTranslate(sourceRecord.Store, sourceRecord.ItemId, sourceLanguage, targetLanguage))
                {
                    languageError = "The original translation coordinates are unavailable or forbidden.";
                }
                if (languageError != null)
                {
                    response.Skipped.Add(new RetryBatchTranslationSkippedJob
                    {
                        SourceTranslationId = sourceRecord.Id,
                        Store = sourceRecord.Store,
                        ItemId = sourceRecord.ItemId.ToString("D").ToLowerInvariant(),
                        SourceLanguage = sourceRecord.SourceLanguage,
                        TargetLanguage = sourceRecord.TargetLanguage,
                        Error = languageError
                    });
                    continue;
                }

                // Metadata precedence is job, then source record, then source batch; for example,
                // a job without metadata on a record that has some takes the record's.
                var rowMetadata = job.Metadata ?? sourceRecord.Metadata ?? sourceBatch.Metadata;
                retryRows.Add(new RetryTranslationRow { SourceTranslationId = sourceRecord.Id, Metadata = rowMetadata });
                // This map remembers each accepted row's coordinates by source record id, so rows
                // the queue later declines can still be reported with their store, item and
                // languages.
                metadataByLogicalKey[sourceRecord.Id] = new RetryBatchTranslationJobRequest
                {
                    SourceTranslationId = sourceRecord.Id,
                    Store = sourceRecord.Store,
                    ItemId = sourceRecord.ItemId.ToString("D").ToLowerInvariant(),
                    SourceLanguage = sourceLanguage,
                    TargetLanguage = targetLanguage,
                    Metadata = rowMetadata
                };
            }

            // The signed-in user check comes after the per-job loop, so a session without a usable
            // account is refused with 403 even if every job was valid.
            var initiatedByUser = ResolveBatchInitiatedByUser(session);
            if (string.IsNullOrWhiteSpace(initiatedByUser))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Queued translation retry requires a signed-in user.");
            }
            var initiatorSessionId = session?.SessionId.ToString();
            var batchNotificationManager = BatchNotificationManager.Shared;

            // The queue manager returns the rows it requeued, each paired with the source record
            // id it came from.
            var queued = await _translationQueueManager.RetryRowsAsync(
                request.SourceBatchId, retryRows, initiatorSessionId, initiatedByUser);
            var retriedIds = new HashSet<Guid>();
            foreach (var retry in queued)
            {
                var record = retry.Row;
                retriedIds.Add(retry.SourceTranslationId);
                metadataByLogicalKey.TryGetValue(retry.SourceTranslationId, out var metadata);
                response.Started.Add(new RetryBatchTranslationStartedJob
                {
                    SourceTranslationId = retry.SourceTranslationId,
                    Store = record.Store,
                    ItemId = record.ItemId.ToString("D").ToLowerInvariant(),
                    SourceLanguage = record.SourceLanguage,
                    TargetLanguage = record.TargetLanguage,
                    Metadata = record.Metadata,
                    JobId = $"job-{TranslationGuid.Normalize(record.Id)}"
                });
            }

            // Accepted rows missing from the queued result are reported with the
            // no-longer-in-error message and the coordinates remembered for them.
            foreach (var retryRow in retryRows.Where(row => !retriedIds.Contains(row.SourceTranslationId)))
            {
                metadataByLogicalKey.TryGetValue(retryRow.SourceTranslationId, out var metadata);
                response.Skipped.Add(new RetryBatchTranslationSkippedJob
                {
                    SourceTranslationId = retryRow.SourceTranslationId,
                    Store = metadata?.Store,
                    ItemId = metadata?.ItemId,
                    SourceLanguage = metadata?.SourceLanguage,
                    TargetLanguage = metadata?.TargetLanguage,
                    Error = "The failed translation is no longer in error."
                });
            }

            // A previously completed batch has already notified, so reset its completion record once
            // the durable queue accepts retry rows. Waiting clients then receive a new completion refresh.
            if (queued.Count > 0)
            {
                batchNotificationManager.ResetBatchCompletion(request.SourceBatchId);
                // The initiator is registered again with the retrying session, so notifications
                // for the reopened batch reach that session. All three steps happen only when at
                // least one row was queued.
                batchNotificationManager.RegisterBatchInitiator(request.SourceBatchId, initiatorSessionId);
                _translationQueueService?.SignalWorkAvailable();
            }

            return JsonResult(response);
        }

        [HttpGet]
        public ActionResult Providers()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // Providers come from the injected services, but their details come only from
            // settings; a service without settings, or whose settings fail to load, is left out.
            var providers = _translationServices
                .Select(service =>
                {
                    // Always load from settings - settings are the source of truth
                    return GetProviderInfoFromSettings(service.Name);
                })
                .Where(providerInfo => providerInfo != null) // Only include services that have settings
                .ToList();

            return JsonResult(providers);
        }

        /// <summary>
        /// Gets provider information from settings items instead of calling service methods directly
        /// </summary>
        private TranslationProviderInfo GetProviderInfoFromSettings(string serviceName)
        {
            // Returns null in both failure cases, missing settings and any exception, so the
            // caller can filter out both with one null check.
            try
            {
                var providerSettings = _translationProviders.Get(serviceName);
                if (providerSettings == null)
                {
                    _traceLog.Warn($"No translation provider settings found for '{serviceName}'. Service will not be available.");
                    return null;
                }

                var supportedLanguages = providerSettings.GetSupportedLanguages();
                var defaultPrompt = providerSettings.GetField("Default Prompt");

                return new TranslationProviderInfo
                {
                    Name = serviceName,
                    DisplayName = providerSettings.GetField("Display Name"),
                    SupportedLanguages = supportedLanguages,
                    DefaultPrompt = defaultPrompt
                };
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Error loading settings for service '{serviceName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a predicate that identifies content items the user has configured as excluded
        /// from translation, matched by content type (inheritance-aware).
        /// </summary>
        private Func<TranslationItem, bool> ExcludedContentTypeTest()
        {
            // The excluded list is read once, when the predicate is built, so one request works
            // from a single snapshot. An empty list yields a predicate that is always false.
            var excluded = _translationSettings.GetExcludedContentTypes();
            if (excluded.Count == 0) return _ => false;
            // Items that are null or have no type key are never excluded; otherwise an item is
            // excluded when its type is, or inherits from, any configured key in its own store.
            return item => item != null && !string.IsNullOrEmpty(item.TypeKey) &&
                           excluded.Any(key => ContractTypes.IsOrInherits(item.StoreId, item.TypeKey, key));
        }

        /// <summary>
        /// Finds a translation service by name first, then falls back to matching the configured
        /// "Display Name" field of the provider settings.
        /// </summary>
        private ITranslationService FindServiceByName(string name)
        {
            // The exact, case-sensitive service name is tried first. Only when none matches are
            // the configured display names compared, ignoring case; for example, a request for
            // 'provider a' finds a service whose settings show 'Provider A'. The first match in
            // enumeration order wins.
            var byName = _translationServices.FirstOrDefault(s => s.Name == name);
            if (byName != null)
            {
                return byName;
            }

            foreach (var service in _translationServices)
            {
                var providerSettings = _translationProviders.Get(service.Name);
                var displayName = providerSettings?.GetField("Display Name");
                if (!string.IsNullOrEmpty(displayName) && displayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return service;
                }
            }

            return null;
        }

        internal static TranslationRecord ResolveRetrySourceRecord(
            IEnumerable<TranslationRecord> sourceRecords,
            RetryBatchTranslationJobRequest job)
        {
            // A job without a store matches nothing. Records are first narrowed to the job's
            // store, and a null record list is treated as empty.
            if (string.IsNullOrWhiteSpace(job?.Store)) return null;
            var visible = (sourceRecords == null ? null : sourceRecords.Where(record => record.Store == job.Store).ToList()) ?? new List<TranslationRecord>();
            // When the job names a record id, that record is returned only if its item id and both
            // languages also equal the job's, with the languages compared ordinally and
            // case-sensitively. A mismatch returns null, and there is no fallback search.
            if (job?.SourceTranslationId != null)
            {
                var selected = visible.FirstOrDefault(record => record.Id == job.SourceTranslationId.Value);
                return selected != null && Guid.TryParse(job.ItemId, out var itemId) &&
                    selected.ItemId == itemId &&
                    string.Equals(selected.SourceLanguage, job.SourceLanguage, StringComparison.Ordinal) &&
                    string.Equals(selected.TargetLanguage, job.TargetLanguage, StringComparison.Ordinal)
                    ? selected : null;
            }
            // Without a record id, the newest record by Timestamp among those with the same item
            // and languages is chosen, so repeated failures of one coordinate resolve to the
            // latest attempt.
            if (job == null || !Guid.TryParse(job.ItemId, out var itemGuid)) return null;
            return visible.Where(record => record.ItemId == itemGuid &&
                    string.Equals(record.SourceLanguage, job.SourceLanguage, StringComparison.Ordinal) &&
                    string.Equals(record.TargetLanguage, job.TargetLanguage, StringComparison.Ordinal))
                .OrderByDescending(record => record.Timestamp).FirstOrDefault();
        }

        private static bool IsAnonymousUser(string userName)
        {
            // Blank or null names count as anonymous, which lets IsUsableUserName call Contains on
            // any name that passes this check.
            return string.IsNullOrWhiteSpace(userName) || AccountNames.IsAnonymous(userName);
        }

        /// <summary>
        /// Resolves the initiating user from the edit session's account name, then its user.
        /// </summary>
        private static string ResolveBatchInitiatedByUser(global::Ixrovik.Operations.EditSession session)
        {
            // The account name is preferred over the user object's name, and either one is
            // accepted only if IsUsableUserName holds.
            if (IsUsableUserName(session?.AccountName))
            {
                return session.AccountName;
            }

            if (IsUsableUserName(session?.User?.Name))
            {
                return session.User.Name;
            }

            return null;
        }

        private static bool IsUsableUserName(string userName)
        {
            // A usable name is non-anonymous and contains a backslash, as in corp\editor; a bare
            // editor is rejected.
            return !IsAnonymousUser(userName) && userName.Contains("\\");
        }

        [HttpGet]
        public async Task<ActionResult> GetTranslations([FromUri] string itemId, [FromUri] string store, [FromUri] string language, [FromUri] int? version = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            
            // Store, language and item id are all required, and the same message is returned
            // whichever one is missing.
            if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(language) || string.IsNullOrEmpty(itemId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Item ID is required.");
            }

            Guid parsedItemId;
            var normalizedItemId = itemId.Trim().Trim('{', '}');
            if (!Guid.TryParse(normalizedItemId, out parsedItemId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, $"Invalid item ID format: '{itemId}' is not a valid item ID");
            }

            // The item must resolve in the requested language and version and be readable before
            // any translation records are loaded.
            var source = TranslationRequestCoordinates.Resolve(store, parsedItemId, language, version);
            if (source == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found");
            }

            if (!CanRead(source))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You do not have access to this item.");
            }

            var records = await _translationManager.ListTranslations(store, itemId);
            if (records == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Not found");
            }

            _traceLog.Debug($"GetTranslations for item {itemId}: Found {records.Count} translations");

            // One record is returned for each store locale the caller can read, not one per stored
            // translation.
            var result = new List<TranslationRecord>();

            // Add result for each available language
            foreach (var locale in TranslationRequestCoordinates.Locales(store))
            {
                if (!CanRead(store, parsedItemId, locale))
                    continue;

                // Only records readable in both their source and target language are offered to
                // the selection for this locale.
                var latestRecord = _translationManager.SelectLatestEffectiveRecord(
                    records.Where(CanReadRecord).ToList(), locale);

                _traceLog.Debug($"Selected status for {locale}: {latestRecord.Status} (Updated={latestRecord.Timestamp}, BatchId={latestRecord.BatchId})");

                //LANG MAPPING
                var sourceLanguage = _translator.GetSourceLanguage(locale, source.Row.Reference);
                // The source language for this locale comes from the translator, given the
                // resolved item's row reference; a locale whose source language is not readable is
                // left out.
                if (!CanRead(store, parsedItemId, sourceLanguage))
                    continue;
                // The selected record is filled with the request's store, the parsed item id and
                // the computed source language before it is returned.
                latestRecord.Store = store;
                latestRecord.ItemId = parsedItemId;
                latestRecord.SourceLanguage = sourceLanguage;
                result.Add(latestRecord);
            }

            return JsonResult(result);
        }
        
        [HttpGet]
        public async Task<ActionResult> Batches(
            [FromUri] int take = 100, 
            [FromUri] int skip = 0,
            [FromUri] string fromUtc = null,
            [FromUri] string status = null,
            [FromUri] string user = null,
            [FromUri] string provider = null,
            [FromUri] string targetLanguage = null,
            [FromUri] string itemIdOrPath = null,
            [FromUri] bool itemIncludeSubitems = false,
            [FromUri] string store = null,
            [FromUri] string language = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                DateTime? from = null;
                // An unparseable fromUtc is ignored rather than rejected. A value without an
                // offset is read as UTC, and a value with an offset is converted to UTC.
                if (!string.IsNullOrEmpty(fromUtc) && DateTime.TryParse(fromUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    from = parsed;
                }

                // NormalizeFilter turns a blank value or 'all' into null, which means no filter.
                var userFilter = NormalizeFilter(user);
                // Callers who may not see every batch have their user filter forced to their own
                // name, whatever they asked for; with no current user name, the result is an empty
                // list.
                if (!CanViewAllBatches())
                {
                    var currentUser = GetCurrentUserName();
                    if (string.IsNullOrWhiteSpace(currentUser))
                    {
                        return JsonResult(new List<TranslationBatch>());
                    }

                    userFilter = currentUser;
                }

                // Handle itemIdOrPath filter
                if (!string.IsNullOrWhiteSpace(itemIdOrPath))
                {
                    // Item filters need both store and language, because the item is resolved in
                    // that store and language.
                    if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(language))
                    {
                        return ErrorResult(HttpStatusCode.BadRequest, "Store and language are required for item filters.");
                    }
                }
                var itemIdFilter = await ResolveItemIdFilterAsync(store, language, itemIdOrPath, itemIncludeSubitems);

                // Create batch manager instance
                var batchManager = new TranslationBatchManager();
                // Filtering happens in the list query. Visibility is then rechecked per batch,
                // which loads each batch's records, so a page can come back shorter than take.
                var batches = await batchManager.ListBatchesAsync(take, skip, from, NormalizeFilter(status), userFilter, NormalizeFilter(provider), NormalizeFilter(targetLanguage), itemIdFilter, store);
                var visible = new List<TranslationBatch>();
                foreach (var batch in batches)
                {
                    // allowLegacyAudit lets records without a store pass the per-record check in
                    // listings.
                    if (await CanReadBatchCoordinates(batch, allowLegacyAudit: true))
                    {
                        visible.Add(batch);
                    }
                }

                batches = visible;

                // Costs are removed from the returned objects in place when the settings say not
                // to display them.
                if (!ShouldDisplayTranslationCosts())
                {
                    ClearCosts(batches);
                }

                return JsonResult(batches);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        private async Task<List<Guid>> ResolveItemIdFilterAsync(string store, string language, string itemIdOrPath, bool includeSubitems)
        {
            // No filter returns null, which means no item restriction. A filter that cannot be
            // resolved or read returns a list holding only Guid.Empty, which matches no batch.
            var normalized = NormalizeFilter(itemIdOrPath);
            if (normalized == null)
            {
                return null;
            }

            var trimmed = normalized.Trim();
            TranslationItem root = null;

            // Try to parse as item ID (GUID)
            if (Guid.TryParse(trimmed, out var itemGuid))
            {
                // A GUID is resolved in the given store and language; an unresolved or unreadable
                // item ends here with the no-match list.
                root = TranslationRequestCoordinates.Resolve(store, itemGuid, language, null);
                if (root == null || !CanRead(root))
                {
                    return new List<Guid> { Guid.Empty };
                }
            }
            // Check if it's a path (starts with /)
            else if (trimmed.StartsWith("/"))
            {
                // A value starting with '/' is treated as a path. Any other non-GUID text leaves
                // root null and falls through to the no-match list.
                var resolved = ContractStructureReads.ResolvePath(store, trimmed, language);
                root = resolved == null ? null : TranslationRequestCoordinates.Resolve(store, resolved.ItemId, language, null);
            }
            
            // Item not found - return a list with a value that won't match anything
            if (root == null || !CanRead(root))
            {
                return new List<Guid> { Guid.Empty };
            }

            // The root itself is always first in the filter, and descendants follow only when
            // requested.
            var ids = new List<Guid> { root.Id };
            
            // Include subitems if requested
            if (includeSubitems)
            {
                // Descendants are limited to readable items, and the store's subtree budget bounds
                // the walk.
                ids.AddRange((await GetDescendantsAsync(root)).Select(descendant => descendant.Id));
            }
            
            return ids;
        }

        private static string NormalizeFilter(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return value;
        }

        private string GetLanguageError(string store, string sourceLanguage, string targetLanguage)
        {
            // A null result means the language pair is acceptable for the store; otherwise the
            // result is the error text shown to the user.
            return TranslationLanguageValidation.GetError(store, sourceLanguage, targetLanguage);
        }

        private bool CanRead(string store, Guid id, string locale) => TranslationRequestCoordinates.CanRead(store, id, locale);
        private bool CanRead(TranslationItem item) => TranslationRequestCoordinates.CanRead(item);
        private bool CanTranslate(string store, Guid id, string sourceLanguage, string targetLanguage) => TranslationRequestCoordinates.CanTranslate(store, id, sourceLanguage, targetLanguage);
        /// <summary>
        /// A record is readable only when the caller can read its item in both its source and its
        /// target language.
        /// </summary>
        private bool CanReadRecord(TranslationRecord record) => record != null && CanRead(record.Store, record.ItemId, record.SourceLanguage) && CanRead(record.Store, record.ItemId, record.TargetLanguage);

        private async Task<List<TranslationItem>> GetDescendantsAsync(TranslationItem root)
        {
            // The walk is an iterative depth-first search over an explicit stack, bounded by the
            // store's subtree budget, which every child lookup receives. The visited set starts
            // with the root, so repeated ids are processed once and the root never appears in the
            // result.
            var budget = ContractBrowseTree.SubtreeBudgetFor(root.StoreId);
            var result = new List<TranslationItem>();
            var visited = new HashSet<Guid> { root.Id };
            var pending = new Stack<Guid>(await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, root.Id, budget));

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!visited.Add(current)) continue;
                // A child that resolves but is unreadable is dropped together with its subtree. A
                // child that does not resolve is not returned, but its children are still walked.
                var child = TranslationRequestCoordinates.Resolve(root.StoreId, current, root.LanguageName, null);
                if (child != null && !CanRead(child)) continue;
                foreach (var nested in await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, current, budget)) pending.Push(nested);
                if (child != null) result.Add(child);
            }

            return result;
        }

        private static async Task<List<TranslationItem>> GetDiscoveryChildrenAsync(
            TranslationItem root,
            ContentSubtreeBudget budget)
        {
            // Returns the nearest resolvable descendants: a child that resolves is returned and
            // not descended into, while one that does not resolve is passed through to its own
            // children. No read or exclusion check happens here; callers apply those. The seen set
            // is local to one call.
            var result = new List<TranslationItem>();
            var pending = new Stack<Guid>(await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, root.Id, budget));
            var seen = new HashSet<Guid> { root.Id };
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!seen.Add(current)) continue;
                var child = TranslationRequestCoordinates.Resolve(root.StoreId, current, root.LanguageName, null);
                if (child != null) { result.Add(child); continue; }
                foreach (var nested in await TranslationRequestCoordinates.ChildIdsAsync(root.StoreId, current, budget)) pending.Push(nested);
            }

            return result;
        }

        private bool ShouldDisplayTranslationCosts()
        {
            // Costs are shown by default when no settings object is present.
            return _translationSettings?.GetDisplayCosts() ?? true;
        }

        private static void ClearCosts(IEnumerable<TranslationBatch> batches)
        {
            // Both overloads clear TotalCost on the objects themselves, skipping null entries and
            // a null sequence.
            if (batches == null)
            {
                return;
            }

            foreach (var batch in batches)
            {
                if (batch != null)
                {
                    batch.TotalCost = null;
                }
            }
        }

        private static void ClearCosts(IEnumerable<TranslationRecord> records)
        {
            if (records == null)
            {
                return;
            }

            foreach (var record in records)
            {
                if (record != null)
                {
                    record.TotalCost = null;
                }
            }
        }

        [HttpGet]
        public async Task<ActionResult> BatchJobs([FromUri] string batchId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!TranslationGuid.TryParse(batchId, out var batchGuid))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "BatchId must be a GUID.");
            }

            // Visibility uses the legacy-audit rule, so records without a store do not block
            // access.
            var denied = await DenyUnlessBatchVisible(batchGuid, allowLegacyAudit: true);
            if (denied != null)
            {
                return denied;
            }

            var records = await _translationManager.ListBatchTranslations(batchGuid);
            if (!ShouldDisplayTranslationCosts())
            {
                ClearCosts(records);
            }

            // Item names and paths are cached per store, item and source language, so fifty
            // records for the same item in one language cost one resolve instead of fifty.
            var itemCache = new Dictionary<(string Store, Guid ItemId, string Language), (string Name, string Path)>();

            // Keep legacy records without store information; drop records the user cannot read
            records = records.Where(record => string.IsNullOrWhiteSpace(record.Store) || CanReadRecord(record)).ToList();

            foreach (var record in records)
            {
                // Records without a store, or with an empty item id, keep whatever name and path
                // they already had.
                if (record.ItemId != Guid.Empty && !string.IsNullOrWhiteSpace(record.Store))
                {
                    var key = (record.Store, record.ItemId, record.SourceLanguage);
                    if (!itemCache.TryGetValue(key, out var itemMetadata))
                    {
                        var item = TranslationRequestCoordinates.Resolve(
                            record.Store, record.ItemId, record.SourceLanguage, null);
                        // An item that no longer resolves is cached as a null name and path, so it
                        // is not looked up again.
                        itemMetadata = item == null ? (null, null) : (item.Name, item.Path);
                        itemCache[key] = itemMetadata;
                    }

                    record.ItemName = itemMetadata.Name;
                    record.ItemPath = itemMetadata.Path;
                }
            }

            return JsonResult(records);
        }

        [HttpGet]
        public async Task<ActionResult> JobLastPayload([FromUri] string jobId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!TranslationGuid.TryParse(jobId, out var jobGuid))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "JobId must be a GUID.");
            }

            try
            {
                var translation = await _translationManager.GetTranslationById(jobGuid);
                if (translation == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Translation job not found.");
                }

                // The job must be readable in both languages. Callers who may not see every batch
                // also need the job to belong to a batch they can see, checked without the
                // legacy-audit allowance.
                if (!CanReadRecord(translation))
                {
                    return BatchForbidden();
                }
                if (!CanViewAllBatches())
                {
                    if (!translation.BatchId.HasValue)
                    {
                        return BatchForbidden();
                    }

                    var denied = await DenyUnlessBatchVisible(translation.BatchId.Value, allowLegacyAudit: false);
                    if (denied != null)
                    {
                        return denied;
                    }
                }

                // The payload and the raw response are read separately, and the request succeeds
                // if either one exists.
                var payload = Ixrovik.Ai.PayloadDebugStore.GetLastPayload(jobGuid);
                var response = Ixrovik.Ai.PayloadDebugStore.GetLastResponse(jobGuid);
                if (payload == null && response == null)
                {
                    return ErrorResult(
                        HttpStatusCode.NotFound,
                        "No captured request or response for this job. Captures are kept in memory only and exist for AI provider jobs that ran since the last restart.");
                }

                return JsonResult(new GetLastPayloadResponse
                {
                    Payload = payload,
                    RawResponse = response
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Error getting last payload for translation job {jobGuid}: {ex.Message}", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult> BatchInfo([FromUri] string batchId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!TranslationGuid.TryParse(batchId, out var batchGuid))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "BatchId must be a GUID.");
            }

            try
            {
                var batchManager = new TranslationBatchManager();
                var batch = await batchManager.GetBatchAsync(batchGuid);

                // A missing batch is reported as a normal JSON response with Exists set to false
                // rather than as an HTTP error.
                if (batch == null)
                {
                    return JsonResult(new BatchNotFoundResponse { Id = batchGuid, Exists = false });
                }

                // Both the batch-level view rule and the per-coordinate read rule must pass.
                if (!CanViewBatch(batch) || !await CanReadBatchCoordinates(batch, allowLegacyAudit: true))
                {
                    return BatchForbidden();
                }

                if (!ShouldDisplayTranslationCosts())
                {
                    // The cost is removed from the loaded batch object before it is serialized.
                    batch.TotalCost = null;
                }

                return JsonResult(batch);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> AbortJob([FromBody] AbortJobRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Order matters: the job must exist, belong to a batch and be readable in both
            // languages, and its batch must exist and be managed by the caller, all before
            // anything is aborted.
            if (request == null || request.Id == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Id is required.");
            }

            try
            {
                var job = await _translationManager.GetTranslationById(request.Id);
                if (job == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Translation job was not found.");
                }

                if (!job.BatchId.HasValue)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Only batch translation jobs can be aborted.");
                }

                if (!CanReadRecord(job))
                {
                    return BatchForbidden();
                }

                var sourceBatchManager = new TranslationBatchManager();
                var sourceBatch = await sourceBatchManager.GetBatchAsync(job.BatchId.Value);
                if (sourceBatch == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Translation batch was not found.");
                }

                if (!CanManageBatch(sourceBatch))
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only manage translation batches you started.");
                }

                // The queue manager returns how many jobs it aborted. Zero means the job was not
                // pending or in progress, which is reported as 400.
                int abortedJobs = await _translationQueueManager.AbortJobAsync(request.Id, GetCurrentUserName());
                if (abortedJobs == 0)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Only pending or in-progress translation jobs can be aborted.");
                }

                var batchNotificationManager = GetSharedBatchNotificationManager();
                var eventPayload = new BatchJobEventPayload
                {
                    BatchId = job.BatchId
                };

                // The job and the batch are read again after the abort, so the notification
                // carries their updated state.
                eventPayload.Job = await _translationManager.GetTranslationById(request.Id);
                eventPayload.Batch = await sourceBatchManager.GetBatchAsync(job.BatchId.Value);
                await batchNotificationManager.NotifyBatchUpdate(
                    job.BatchId,
                    "translation-aborted",
                    eventPayload);

                // After the update event, completion is rechecked, because aborting the last open
                // job may finish the batch.
                await GetSharedBatchNotificationManager().CheckBatchCompletion(job.BatchId.Value);
                return JsonResult(new AbortTranslationResponse
                {
                    Success = true,
                    BatchId = job.BatchId.Value,
                    Id = request.Id,
                    AbortedJobs = abortedJobs
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error("AbortJob failed for " + request?.Id, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> AbortBatch([FromBody] AbortBatchRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null || request.Id == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Id is required.");
            }

            try
            {
                var manager = new TranslationBatchManager();
                var batch = await manager.GetBatchAsync(request.Id);
                if (batch == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Translation batch was not found.");
                }

                // Completed, Error and Aborted count as terminal, compared ignoring case; such
                // batches are rejected before the permission checks run.
                if (IsTerminalBatchStatus(batch.Status))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Only pending or in-progress translation batches can be aborted.");
                }

                if (!CanManageBatch(batch))
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only manage translation batches you started.");
                }

                // Aborting uses the strict coordinate rule, so records without a store are checked
                // like any other.
                if (!await CanReadBatchCoordinates(batch, allowLegacyAudit: false))
                {
                    return BatchForbidden();
                }

                // Unlike AbortJob, a count of zero still returns success here.
                int abortedJobs = await _translationQueueManager.AbortBatchAsync(request.Id, GetCurrentUserName());

                var batchNotificationManager = GetSharedBatchNotificationManager();
                var eventPayload = new BatchJobEventPayload
                {
                    BatchId = request.Id
                };

                eventPayload.Batch = await manager.GetBatchAsync(request.Id);
                await batchNotificationManager.NotifyBatchUpdate(
                    request.Id,
                    "translation-aborted",
                    eventPayload);

                await GetSharedBatchNotificationManager().CheckBatchCompletion(request.Id);

                return JsonResult(new AbortTranslationResponse
                {
                    Success = true,
                    BatchId = request.Id,
                    AbortedJobs = abortedJobs
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error("AbortBatch failed for " + request.Id, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        private static BatchNotificationManager GetSharedBatchNotificationManager()
        {
            return BatchNotificationManager.Shared;
        }

        private string GetCurrentUserName()
        {
            // The edit session's user is preferred, then the current subject. An empty string
            // means no known user, which IsBatchInitiator treats as never matching.
            return _editSessions.GetUser()?.Name ?? _subjects.Current?.UserName ?? string.Empty;
        }

        private bool CanManageBatch(TranslationBatch batch)
        {
            if (batch == null)
            {
                return false;
            }

            // Administrators may manage any batch. Everyone else may manage only batches whose
            // recorded initiator equals their name, ignoring case.
            if (_subjects.Current?.IsAdministrator == true)
            {
                return true;
            }

            return IsBatchInitiator(batch);
        }

        private bool IsBatchInitiator(TranslationBatch batch)
        {
            var currentUserName = GetCurrentUserName();
            return batch != null &&
                   !string.IsNullOrWhiteSpace(currentUserName) &&
                   string.Equals(batch.InitiatedByUser, currentUserName, StringComparison.OrdinalIgnoreCase);
        }

        private bool CanViewAllBatches()
        {
            // Administrators see every batch and limited preview users never do; for everyone else
            // the visibility policy decides, given the user name.
            if (_subjects.Current?.IsAdministrator == true)
            {
                return true;
            }

            var user = _editSessions.GetUser();
            if (user?.IsLimitedPreviewUser == true)
            {
                return false;
            }

            return _batchVisibilityPolicy.CanViewAllBatches(GetCurrentUserName());
        }

        private bool CanViewBatch(TranslationBatch batch)
        {
            return CanViewAllBatches() || IsBatchInitiator(batch);
        }

        private ActionResult BatchForbidden()
        {
            return ErrorResult(HttpStatusCode.Forbidden, "You can only view translation batches you started.");
        }

        private async Task<ActionResult> DenyUnlessBatchVisible(Guid batchId, bool allowLegacyAudit = false)
        {
            // Returns null when the batch may be viewed and a 403 result otherwise; a missing
            // batch gives the same 403 as a hidden one.
            var batch = await new TranslationBatchManager().GetBatchAsync(batchId);
            var visible = batch != null && CanViewBatch(batch);
            if (visible)
            {
                visible = await CanReadBatchCoordinates(batch, allowLegacyAudit);
            }

            return visible ? null : BatchForbidden();
        }

        private async Task<bool> CanReadBatchCoordinates(TranslationBatch batch, bool allowLegacyAudit = false)
        {
            if (batch == null)
            {
                return false;
            }

            // With allowLegacyAudit, records without a store are skipped in this check; without
            // it, every record must pass CanReadRecord.
            var records = await _translationManager.ListBatchTranslations(batch.Id);
            if (records.Any(record => (!allowLegacyAudit || !string.IsNullOrWhiteSpace(record.Store)) && !CanReadRecord(record)))
            {
                return false;
            }

            // Queued batches that carry an item collection and mapping JSON are also checked
            // through their seed items, which covers work that has no records yet. Empty mappings
            // deny access. An ArgumentException while loading seeds grants access only under the
            // legacy-audit rule. Every seed must be readable in each mapping's source and target
            // language.
            if (batch.ItemCollectionId.HasValue && !string.IsNullOrWhiteSpace(batch.LanguageMappingsJson))
            {
                var mappings = TranslationQueueManager.DeserializeLanguageMappings(batch.LanguageMappingsJson);
                if (mappings.Count == 0) return false;
                List<TranslationSeedItem> seeds;
                try { seeds = await _translationQueueManager.GetSeedItemsAsync(batch.ItemCollectionId.Value); }
                catch (ArgumentException) { return allowLegacyAudit; }
                foreach (var seed in seeds)
                    foreach (var mapping in mappings)
                        if (!CanRead(seed.Store, seed.ItemId, mapping.SourceLanguage) ||
                            !CanRead(seed.Store, seed.ItemId, mapping.TargetLanguage))
                            return false;
            }

            return true;
        }

        private static bool IsTerminalBatchStatus(string status)
        {
            return string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "Aborted", StringComparison.OrdinalIgnoreCase);
        }

        [HttpPost]
        public async Task<ActionResult> SubscribeToBatch([FromBody] BatchSubscriptionRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            try
            {
                // The batch id and the session id must both be present, and the batch must then be
                // visible under the strict coordinate rule before the session is subscribed.
                if (request == null
                    || !TranslationGuid.TryParse(request.BatchId, out var batchGuid)
                    || request.SessionId == Guid.Empty)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "BatchId and SessionId are required");
                }

                var denied = await DenyUnlessBatchVisible(batchGuid);
                if (denied != null)
                {
                    return denied;
                }

                // Subscriptions are keyed by the session id string and the normalized batch id,
                // the same forms used when unsubscribing.
                GetSharedBatchNotificationManager().SubscribeToBatch(request.SessionId.ToString(), TranslationGuid.Normalize(batchGuid));

                return JsonResult(new BatchSubscriptionResponse
                {
                    Success = true,
                    Message = $"Subscribed to batch {TranslationGuid.Normalize(batchGuid)}"
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public ActionResult UnsubscribeFromBatch([FromBody] BatchSubscriptionRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            try
            {
                // Unsubscribing needs only valid ids; no visibility check is made here.
                if (request == null
                    || !TranslationGuid.TryParse(request.BatchId, out var batchGuid)
                    || request.SessionId == Guid.Empty)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "BatchId and SessionId are required");
                }

                GetSharedBatchNotificationManager().UnsubscribeFromBatch(request.SessionId.ToString(), TranslationGuid.Normalize(batchGuid));

                return JsonResult(new BatchSubscriptionResponse
                {
                    Success = true,
                    Message = $"Unsubscribed from batch {TranslationGuid.Normalize(batchGuid)}"
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> DiscoverItemsTree([FromBody] DiscoverItemsTreeRequest req)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            try
            {
                if (req?.RootItemIds == null || req.RootItemIds.Count == 0 || string.IsNullOrWhiteSpace(req.Store) || string.IsNullOrWhiteSpace(req.Language))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "RootItemIds required.");
                }

                // The language is normalized when possible; an unrecognized code becomes null and
                // is passed to the resolver as null.
                string requestedLanguage = !string.IsNullOrEmpty(req.Language)
                    && TranslationLanguageCodes.TryNormalize(req.Language, out var normalized)
                    ? normalized
                    : null;
                var isExcludedType = ExcludedContentTypeTest();
                // The visited set is shared across all roots, so an item reachable from two roots
                // appears only under the first root that reaches it.
                var visited = new HashSet<Guid>();
                var budget = ContractBrowseTree.SubtreeBudgetFor(req.Store);
                var roots = new List<TreeNodeDto>();

                async System.Threading.Tasks.Task<bool> AddTreeAsync(TranslationItem it, ICollection<TreeNodeDto> attachTo)
                {
                    // An item that was already visited, is unreadable or is excluded adds nothing,
                    // and its subtree is not walked.
                    if (!visited.Add(it.Id) || !CanRead(it))
                    {
                        return false;
                    }

                    if (isExcluded(it))
                    {
                        return false;
                    }

                    var node = new TreeNodeDto();
                    node.Children = new List<TreeNodeDto>();
                    // Children are built recursively before the node's own fields are filled, and
                    // the node is attached to its parent only after its whole subtree is done.
                    var children = await GetDiscoveryChildrenAsync(it, budget);
                    foreach (var child in children)
                    {
                        if (child == null)
                        {
                            continue;
                        }
                        if (isExcluded(child))
                        {
                            continue;
                        }
                        await AddTreeAsync(child, node.Children);
                    }

                    var presentation = ContractStructureReads.PresentationOf(it.StoreId, it.Id, it.LanguageName);
                    // An item with a layout is shown as a page; every other item is shown as a
                    // folder.
                    var isPage = presentation?.HasLayout == true;

                    node.Store = it.StoreId;
                    node.Id = ContentIdFormat.Braced(it.Id);
                    node.Name = it.Name;
                    node.Path = it.Path;
                    node.IsFolder = !isPage;
                    node.Icon = GetNodeIcon(it, isPage);

                    attachTo.Add(node);
                    return true;
                }

                // Skips items excluded by the item-export filters or by content type.
                bool isExcluded(TranslationItem item)
                {
                    // Exclusion combines the item-export filters, applied to the item's export
                    // coordinate, with the configured excluded content types.
                    return ItemExportTraversal.ShouldSkipCoordinate(
                        item.ToExportCoordinate(), _itemExportFilters) || isExcludedType(item);
                }

                foreach (var rootItemId in req.RootItemIds)
                {
                    // Root ids that do not parse are ignored silently. A root must also resolve
                    // and be explicitly readable, and a null access answer counts as no.
                    if (!Guid.TryParse(rootItemId?.Trim().Trim('{', '}'), out var id))
                    {
                        continue;
                    }

                    var it = TranslationRequestCoordinates.Resolve(req.Store, id, requestedLanguage);
                    if (it != null && ContractAccess.MayRead(it.StoreId, it.Id, it.LanguageName).GetValueOrDefault())
                    {
                        await AddTreeAsync(it, roots);
                    }
                }

                // TotalIncluded counts the top-level trees only, not the nodes below them.
                var response = new DiscoverItemsTreeResponse
                {
                    Trees = roots,
                    TotalIncluded = roots.Count,
                    IsComplete = true
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>Streams a live subitem count as NDJSON while the item tree is walked.</summary>
        [HttpPost]
        public async System.Threading.Tasks.Task DiscoverSubitemCountStream([FromBody] DiscoverSubitemCountRequest req)
        {
            if (!IsAuthorized())
            {
                // These early failures set only a status code and write no body.
                Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
                return;
            }
            if (req == null || string.IsNullOrEmpty(req.ItemId) || string.IsNullOrWhiteSpace(req.Store) || string.IsNullOrWhiteSpace(req.Language))
            {
                Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return;
            }
            if (!Guid.TryParse(req.ItemId.Trim().Trim('{', '}'), out var rootId))
            {
                Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return;
            }

            // Output buffering is turned off so each flushed line reaches the client as soon as it
            // is written.
            Response.BufferOutput = false;
            Response.ContentType = "application/x-ndjson";
            Response.Headers["Cache-Control"] = "no-cache";
            Response.Headers["X-Content-Type-Options"] = "nosniff";

            string rootLang = !string.IsNullOrEmpty(req.Language)
                && TranslationLanguageCodes.TryNormalize(req.Language, out var normalized)
                ? normalized
                : null;
            // A root that is missing, unreadable or excluded produces a single final line with a
            // count of 0.
            var root = TranslationRequestCoordinates.Resolve(req.Store, rootId, rootLang);
            if (root == null || !ContractAccess.MayRead(root.StoreId, root.Id, root.LanguageName).GetValueOrDefault())
            {
                Flush(0, true);
                return;
            }
            var isExcludedType = ExcludedContentTypeTest();
            // Skips items excluded by the item-export filters or by content type.
            bool isExcluded(TranslationItem item) =>
                ItemExportTraversal.ShouldSkipCoordinate(item.ToExportCoordinate(), _itemExportFilters)
                    || isExcludedType(item);
            if (isExcluded(root))
            {
                Flush(0, true);
                return;
            }

            var visited = new HashSet<Guid>();
            int count = 0;
            // The counting state lives in locals captured by the recursive local function; the
            // root is walked but not counted.
            int lastFlushTicks = Environment.TickCount;
            int lastFlushedCount = -1;
            var budget = ContractBrowseTree.SubtreeBudgetFor(root.StoreId);

            async System.Threading.Tasks.Task CountBranchAsync(TranslationItem it, bool isRoot)
            {
                // Visited, unreadable and excluded items stop the branch, so their subtrees are
                // neither counted nor walked.
                if (!visited.Add(it.Id))
                {
                    return;
                }
                if (!CanRead(it))
                {
                    return;
                }

                // Item-export exclusion fence: never seed an excluded item or its subtree.
                if (isExcluded(it))
                {
                    return;
                }

                if (!isRoot)
                {
                    count++;
                    // Partial counts are written at most about once every 500 milliseconds of
                    // Environment.TickCount time; subtracting the two int tick values gives the
                    // elapsed milliseconds.
                    int tick = Environment.TickCount;
                    if (tick - lastFlushTicks >= 500)
                    {
                        Flush(count);
                        lastFlushedCount = count;
                        lastFlushTicks = tick;
                    }
                }

                // Children come from the discovery walk, so items that do not resolve are passed
                // through, and their resolvable descendants are counted instead.
                var children = await GetDiscoveryChildrenAsync(it, budget);
                foreach (var child in children)
                {
                    if (child == null)
                    {
                        continue;
                    }

                    await CountBranchAsync(child, false);
                }
            }

            try
            {
                await CountBranchAsync(root, true);
                // The final line always sets complete to true, for example
                // {"count":42,"complete":true} after 42 counted descendants.
                Flush(count, true);
            }
            catch (ContentSubtreeRefusedException exception)
            {
                // A subtree refusal ends the stream with a final line carrying the refusal
                // message, and the inner catch keeps a failed write from escaping.
                try { Flush(count, true, exception.Message); } catch { }
            }
            catch
            {
                // Mid-stream counting failure: the stream simply ends.
            }
        }

        private void Flush(int currentCount, bool complete = false, string refusal = null)
        {
            // Nothing is written once the client has gone. Each call writes one newline-terminated
            // JSON object: {"count":7} for progress, {"count":7,"complete":true} at the end, and
            // the same with a JSON-encoded refusal string when the walk was refused.
            if (!Response.IsClientConnected) return;
            var line = refusal != null ? "{\"count\":" + currentCount + ",\"complete\":true,\"refusal\":" + JsonConvert.SerializeObject(refusal) + "}\n" : complete
                ? "{\"count\":" + currentCount + ",\"complete\":true}\n"
                : "{\"count\":" + currentCount + "}\n";
            Response.Write(line);
            Response.Flush();
        }

        [HttpPost]
        public async Task<ActionResult> SuggestBatchName([FromBody] SuggestBatchNameRequest req)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (req == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Request body is required.");
            }
            try
            {
                var itemDescriptions = new List<string>();
                if (req.Items != null && !string.IsNullOrWhiteSpace(req.Language))
                {
                    // At most the first eight items are resolved, and only readable ones
                    // contribute their path to the prompt.
                    foreach (var itemReq in req.Items.Take(8))
                    {
                        if (Guid.TryParse(itemReq?.ItemId, out var itemId))
                        {
                            var item = TranslationRequestCoordinates.Resolve(itemReq.Store, itemId, req.Language);
                            if (CanRead(item)) itemDescriptions.Add(item.Path);
                        }
                    }
                }

                // Paths are joined as an indented dash list. With no paths, the prompt says
                // (unspecified), as it does when target languages are missing.
                var itemsList = itemDescriptions.Count > 0 ? string.Join("\n  - ", itemDescriptions) : "(unspecified)";
                var targets = req.TargetLanguages != null && req.TargetLanguages.Count > 0
                    ? string.Join(", ", req.TargetLanguages)
                    : "(unspecified)";

                var systemPrompt = "You generate short, descriptive names for translation batches. "
                    + "Given the items being translated and the target languages, produce a concise name (3-6 words max) that captures the gist. "
                    + "Plain text only — no quotes, no punctuation at the start/end, no trailing period. "
                    + "Return ONLY the name.";

                var userPrompt = $"Items being translated{(req.IncludeSubitems ? " (including subitems)" : "")}:\n  - {itemsList}\n\nTarget languages: {targets}\n\nGenerate a short name for this translation batch.";

                var defaultModel = AiHelper.GetDefaultAgentProfile()?.GetModel();
                // Without a default agent profile and model there is no client, and a locally
                // built fallback name is returned instead of calling the model.
                var apiClient = defaultModel != null ? ChatGptApiClient.Create(defaultModel, _traceLog) : null;
                if (apiClient == null)
                {
                    _traceLog.Warn("SuggestBatchName: no default chat model configured; returning fallback name.");
                    return JsonResult(new SuggestBatchNameResponse { Name = FallbackBatchName(itemDescriptions, req.TargetLanguages) });
                }

                var messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = "system", Name = "System", Content = systemPrompt },
                    new ChatMessage { Role = "user",   Name = "User",   Content = userPrompt },
                };

                // The answer length limit of 40 keeps the reply to a short name, and no functions
                // or streaming are used.
                var response = await apiClient.GetResponse(
                    model: defaultModel,
                    messages: messages,
                    functions: null,
                    streamCallback: null,
                    maximumAnswerLength: 40);

                // Whitespace is trimmed first, then quotes, spaces and periods at either end; a
                // reply of "Homepage German launch." becomes Homepage German launch.
                var suggested = response?.Content?.Trim()?.Trim('"', '\'', ' ', '.');
                if (string.IsNullOrWhiteSpace(suggested))
                {
                    suggested = FallbackBatchName(itemDescriptions, req.TargetLanguages);
                }

                // Names longer than 80 characters are cut to 80, and trailing whitespace is
                // removed.
                if (suggested.Length > 80)
                {
                    suggested = suggested.Substring(0, 80).TrimEnd();
                }

                return JsonResult(new SuggestBatchNameResponse { Name = suggested });
            }
            catch (Exception ex)
            {
                _traceLog.Error("SuggestBatchName failed: " + ex.Message, ex);
                // No item paths are passed here, so on this path the fallback always yields
                // 'Translation batch'.
                return JsonResult(new SuggestBatchNameResponse { Name = FallbackBatchName(null, req?.TargetLanguages) });
            }
        }

        private static string FallbackBatchName(List<string> itemPaths, List<string> targetLanguages)
        {
            // The last path segment of the first item names the batch, and up to three target
            // languages are joined with slashes: '/content/home/about' with de, fr, es and it
            // gives 'about → de/fr/es'. With no languages the name is 'Translate about', and with
            // no item it is 'Translation batch'.
            var firstItem = itemPaths != null && itemPaths.Count > 0 ? itemPaths[0]?.Split('/')?.Last() : null;
            var langs = targetLanguages != null && targetLanguages.Count > 0 ? string.Join("/", targetLanguages.Take(3)) : null;
            if (!string.IsNullOrWhiteSpace(firstItem) && !string.IsNullOrWhiteSpace(langs))
            {
                return $"{firstItem} → {langs}";
            }
            if (!string.IsNullOrWhiteSpace(firstItem))
            {
                return $"Translate {firstItem}";
            }
            return "Translation batch";
        }

        [HttpGet]
        public ActionResult AvailableServices()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            try
            {
                var configuredProviders = _translationProviders.GetAll();
                // Every registered service is listed, each paired with the first configured
                // provider whose key equals the service name ignoring case.
                var availableServices = _registry.GetAllServices()
                    .Select(service => service.ToApiModel(configuredProviders.FirstOrDefault(p => p.Key.Equals(service.Name, StringComparison.OrdinalIgnoreCase))))
                    .ToList();

                return JsonResult(ApiResponse<List<AvailableTranslationService>>.SuccessResult(availableServices));
            }
            catch (Exception ex)
            {
                // Failures are wrapped in the ApiResponse error envelope through JsonResult rather
                // than returned through ErrorResult.
                _traceLog.Error($"Failed to get available translation services", ex);
                return JsonResult(ApiResponse<List<AvailableTranslationService>>.ErrorResult(ex.Message));
            }
        }

        // Resolves the tree node icon: the item's own icon, or the page/folder default when it has none,
        // returned as a root-relative path inside the icon cache folder.
        internal static string GetNodeIcon(TranslationItem item, bool isPage)
        {
            var icon = Helper.GetItemIcon(new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current), humanized: true);
            if (string.IsNullOrEmpty(icon))
            {
                // A missing icon falls back to a page or a folder image, depending on isPage.
                icon = isPage ? "applications/32x32/document.png" : "applications/32x32/folder.png";
            }

            // For example, Shell\Themes\Standard\Applications\32x32\Folder.png becomes
            // shell/themes/standard/applications/32x32/folder.png. The marker strips it to
            // applications/32x32/folder.png, and the method returns
            // /temp/iconcache/applications/32x32/folder.png.
            var cleaned = icon.TrimStart('/', '\\').Replace('\\', '/').ToLowerInvariant();
            // Only the first marker found is applied; 'shell/themes/standard/' is tried before the
            // shorter 'themes/standard/', so the longer prefix is removed whole.
            foreach (var marker in new[] { "shell/themes/standard/", "themes/standard/" })
            {
                var idx = cleaned.IndexOf(marker, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    cleaned = cleaned.Substring(idx + marker.Length);
                    break;
                }
            }

            var parts = cleaned.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the last three segments are kept. A path already inside the cache, such as
            // temp/iconcache/applications/32x32/x.png, is therefore cut to
            // applications/32x32/x.png and then prefixed once again.
            if (parts.Length >= 3)
            {
                cleaned = string.Join("/", parts.Skip(parts.Length - 3));
            }

            // Icons are served from the icon cache folder.
            if (!cleaned.StartsWith("temp/iconcache/", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = "temp/iconcache/" + cleaned;
            }

            return "/" + cleaned;
        }
    }
}
