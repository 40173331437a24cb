/*
 * Runs a background worker that turns queued translation batches into per-item, per-language rows,
 * claims those rows from a shared queue and translates them with a per-row heartbeat. Start
 * launches a loop that waits on a semaphore or the poll interval. Each pass first materializes
 * batches, then claims as many rows as local capacity allows and runs each on its own task.
 * Finished rows release their slot in _localActiveRows and signal the loop so it can claim more.
 * Reads run under the batch initiator's identity through RunForInitiatorAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Cluster;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Core;
using Ixrovik.DataViews;
using Ixrovik.DependencyInjection;
using Ixrovik.Install.Packages;
using Ixrovik.Items;
using Ixrovik.Media;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Users;
using ITranslationProviderStore = Ixrovik.Settings.ITranslationProviderStore;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// One row to insert for a batch, built by BuildPendingRows and passed to
    /// CreatePendingRowsAsync; languages are already normalized.
    /// </summary>
    public class PendingTranslationRow
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public string Metadata { get; set; }
    }

    public class RetryTranslationRow
    {
        public Guid SourceTranslationId { get; set; }
        public string Metadata { get; set; }
    }

    public class RetryTranslationRowResult
    {
        public Guid SourceTranslationId { get; set; }
        public TranslationRecord Row { get; set; }
    }

    public class TranslationQueueService : IDisposable
    {
        /// <summary>
        /// Passed to the background work gate on every check, so the gate can tell whether these
        /// tables are ready before the worker touches them.
        /// </summary>
        private static readonly string[] TranslationTables =
        {
            "[dbo].[Ixrovik.TranslationBatches]",
            "[dbo].[Ixrovik.Translations]"
        };
        /// <summary>
        /// Longest time the loop sleeps between passes when nobody calls SignalWorkAvailable.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used for claim and liveness checks when no cluster runtime options supply
        /// InstanceHeartbeatTtl.
        /// </summary>
        private static readonly TimeSpan DefaultHeartbeatTtl = TimeSpan.FromSeconds(30);
        private const string WorkerName = "TranslationQueueService polling";

        private readonly TranslationQueueManager _queueManager;
        private readonly TranslationJobManager _jobManager;
        private readonly TranslationBatchManager _batchManager;
        private readonly ITranslator _translator;
        private readonly IEnumerable<ITranslationService> _translationServices;
        private readonly ITranslationProviderStore _translationProviders;
        private readonly ITraceLog _traceLog;
        private readonly ClusterRuntime _clusterRuntime;
        private readonly IClusterRegistryStore _clusterRegistryStore;
        /// <summary>
        /// All gate, cluster and subject dependencies are optional; when the gate is null, errors
        /// are only logged to the trace log.
        /// </summary>
        private readonly DatabaseBackedBackgroundWorkGate _backgroundWorkGate;
        private readonly IContentSubjectResolver _subjects;
        private CancellationTokenSource _cts;
        private Task _workerTask;
        private string _workerId;
        private bool _started;
        /// <summary>
        /// Starts at zero permits and acts as a wake-up flag; the loop drains every extra permit
        /// after a wait, so many signals collapse into one pass.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0, int.MaxValue);
        private readonly object _startLock = new object();
        /// <summary>
        /// Ids of rows this process claimed and is still running; it is guarded by locking the set
        /// itself and limits how many new rows may be claimed.
        /// </summary>
        private readonly HashSet<Guid> _localActiveRows = new HashSet<Guid>();

        public TranslationQueueService(
            TranslationQueueManager queueManager,
            TranslationJobManager jobManager,
            TranslationBatchManager batchManager,
            ITranslator translator,
            IEnumerable<ITranslationService> translationServices,
            ITranslationProviderStore translationProviders,
            ITraceLog traceLog,
            ClusterRuntime clusterRuntime = null,
            IClusterRegistryStore clusterRegistryStore = null,
            DatabaseBackedBackgroundWorkGate backgroundWorkGate = null,
            IContentSubjectResolver subjects = null)
        {
            _queueManager = queueManager;
            _jobManager = jobManager;
            _batchManager = batchManager;
            _translator = translator;
            // A null service list becomes empty, so FindServiceByName can enumerate it without a
            // null check.
            _translationServices = translationServices ?? Enumerable.Empty<ITranslationService>();
            _translationProviders = translationProviders;
            _traceLog = traceLog;
            _clusterRuntime = clusterRuntime;
            _clusterRegistryStore = clusterRegistryStore;
            _backgroundWorkGate = backgroundWorkGate;
            // Falls back to the global service provider; it stays null when neither supplies a
            // resolver, and then InitiatorOf always returns null.
            _subjects = subjects ?? ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>();
        }

        public void Start()
        {
            // The lock with the _started flag makes Start idempotent, so a second call never
            // launches a second worker loop.
            lock (_startLock)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                _workerId = ResolveWorkerId();
                _cts = new CancellationTokenSource();
                _workerTask = Task.Run(() => RunAsync(_cts.Token));
                // Leaves one permit so the worker's first wait after its opening pass returns at
                // once.
                SignalWorkAvailable();
            }
        }

        /// <summary>
        /// Safe to call from any thread and after Dispose; a disposed semaphore ends up in the
        /// swallowed ObjectDisposedException.
        /// </summary>
        public void SignalWorkAvailable()
        {
            try
            {
                _signal.Release();
            }
            catch (SemaphoreFullException)
            {
                // Already signalled.
            }
            catch (ObjectDisposedException)
            {
                // Disposed: the worker has stopped.
            }
        }

        public void Dispose()
        {
            // Cancelling first lets the loop leave its wait through OperationCanceledException
            // before the semaphore and token source are disposed.
            _cts?.Cancel();
            _signal?.Dispose();
            _cts?.Dispose();
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // While the gate refuses, the loop only sleeps (or wakes on a signal) and
                    // skips materializing and claiming entirely.
                    if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, TranslationTables))
                    {
                        await _signal.WaitAsync(PollInterval, cancellationToken);
                        // Drains leftover permits so a burst of signals yields one pass and not
                        // one pass per signal.
                        while (_signal.Wait(0))
                        {
                        }

                        continue;
                    }

                    await MaterializeQueuedBatchesAsync(cancellationToken);
                    await ClaimAndDispatchAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        // A setup exception the gate accepts goes straight back to the gate check
                        // and skips the trailing wait below.
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, TranslationTables))
                        {
                            continue;
                        }

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    }
                    else
                    {
                        _traceLog.Error<TranslationQueueService>("Translation queue worker loop failed", ex);
                    }
                }

                try
                {
                    await _signal.WaitAsync(PollInterval, cancellationToken);
                    while (_signal.Wait(0))
                    {
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each batch is handled in its own try block, so one bad batch is marked failed without
        /// stopping the rest when no gate is set. With a gate, any failure ends this pass after
        /// logging, and the remaining batches wait for the next pass. The cancellation check sits
        /// outside the try, so shutdown reaches RunAsync and is not recorded as a batch failure.
        /// </summary>
        private async Task MaterializeQueuedBatchesAsync(CancellationToken cancellationToken)
        {
            var pending = await _queueManager.FindBatchesNeedingMaterializationAsync();
            foreach (var batch in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var mappings = TranslationQueueManager.DeserializeLanguageMappings(batch.LanguageMappingsJson);
                    // A batch with no item collection gets no seeds, which yields zero rows and so
                    // fails at the empty-row check below.
                    var seedItems = batch.ItemCollectionId.HasValue
                        ? await _queueManager.GetSeedItemsAsync(batch.ItemCollectionId.Value)
                        : new List<TranslationSeedItem>();

                    // Builds the rows under the initiator's identity, with the source-language
                    // references of every seed handed on for prefetching.
                    var pendingRows = await RunForInitiatorAsync(
                        batch,
                        "translation batch " + TranslationGuid.Normalize(batch.Id),
                        SourceReferences(seedItems, mappings),
                        () => Task.FromResult(BuildPendingRows(batch, seedItems, mappings)));

                    if (pendingRows.Count == 0)
                    {
                        // Thrown as InvalidOperationException so the catch below marks the batch
                        // completed with an error.
                        throw new InvalidOperationException("The translation batch has no resolvable store-qualified jobs.");
                    }

                    // Order matters: rows are inserted first, then the materialization is marked
                    // consumed with the row count, then counters are recomputed from the stored
                    // rows, so the batch is not materialized twice.
                    await _queueManager.CreatePendingRowsAsync(batch.Id, pendingRows);
                    await _queueManager.MarkMaterializationConsumedAsync(batch.Id, pendingRows.Count);
                    await _queueManager.RecalculateBatchCountersAsync(batch.Id);
                    SignalWorkAvailable();
                }
                catch (Exception ex)
                {
                    // Only validation-style failures, such as a missing store, a bad mapping or an
                    // unreadable source, close the batch as an error; other exceptions leave it
                    // for a later pass.
                    if (ex is InvalidOperationException || ex is ArgumentException)
                    {
                        await _batchManager.MarkBatchCompletedAsync(batch.Id, markAsError: true);
                    }

                    if (_backgroundWorkGate != null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, TranslationTables))
                        {
                            return;
                        }

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                        return;
                    }

                    _traceLog.Error<TranslationQueueService>("Failed to materialize translation batch " + TranslationGuid.Normalize(batch.Id), ex);
                }
            }
        }

        /// <summary>
        /// Runs the call under the batch initiator through PersonReadRoute and PersonReadPrefetch.
        /// The names collected from the references and the contract store registry are passed in,
        /// and the boundary string labels the work. When the initiator resolves, an
        /// ActingSubjectOverrideScope wraps the call. When it does not, the using statement
        /// receives null, which C# permits, and the call runs without an override.
        /// </summary>
        internal Task<T> RunForInitiatorAsync<T>(
            TranslationBatch batch,
            string boundary,
            IEnumerable<ContentRef> references,
            Func<Task<T>> call)
        {
            var person = InitiatorOf(batch);
            var registry = ContractRowReads.Stores;
            var names = PersonReadPrefetch.NamesOf(references);
            return PersonReadRoute.RunInOwnScopeAsync(
                person,
                registry,
                () => PersonReadPrefetch.RunOwnAsync(boundary, names, registry, async () =>
                {
                    using (person == null ? null : new ActingSubjectOverrideScope(person))
                    {
                        return await call().ConfigureAwait(false);
                    }
                }));
        }

        /// <summary>
        /// Returns null when the name fails IsUsableUserName, no resolver is available, the subject
        /// does not exist or lookup throws; failures never reach the caller.
        /// </summary>
        private ActingSubject InitiatorOf(TranslationBatch batch)
        {
            var name = batch?.InitiatedByUser;
            if (!IsUsableUserName(name) || _subjects == null)
            {
                return null;
            }

            try
            {
                return _subjects.Exists(name) ? _subjects.Describe(name)?.Acting() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one current-version reference per valid seed and per distinct normalized source
        /// language. Blank stores, empty item ids and mappings that fail normalization are skipped
        /// silently here, while BuildPendingRows throws on them. Example: two valid seeds and
        /// mappings S→A, S→B, T→C give source languages {S, T}, so four references.
        /// </summary>
        internal static IReadOnlyList<ContentRef> SourceReferences(
            IEnumerable<TranslationSeedItem> seedItems,
            IEnumerable<LanguageMapping> mappings)
        {
            var references = new List<ContentRef>();
            var sourceLanguages = (mappings ?? Enumerable.Empty<LanguageMapping>())
                .Select(mapping => TranslationLanguageCodes.TryNormalize(
                    mapping?.SourceLanguage,
                    out var normalized) ? normalized : null)
                .Where(code => code != null)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            foreach (var seed in seedItems ?? Enumerable.Empty<TranslationSeedItem>())
            {
                if (string.IsNullOrWhiteSpace(seed?.Store) || seed.ItemId == Guid.Empty)
                {
                    continue;
                }

                foreach (var language in sourceLanguages)
                {
                    references.Add(new ContentRef(seed.Store, seed.ItemId, language, VersionSelector.Current));
                }
            }

            return references;
        }

        /// <summary>
        /// Expands seeds times mappings into pending rows and throws InvalidOperationException on
        /// the first invalid seed or mapping, or on an unreadable or mismatched source. Duplicate
        /// (store, item, source, target) combinations are kept once. Every row copies the batch
        /// Metadata.
        /// </summary>
        internal List<PendingTranslationRow> BuildPendingRows(
            TranslationBatch batch,
            IEnumerable<TranslationSeedItem> seedItems,
            IEnumerable<LanguageMapping> mappings)
        {
            var pendingRows = new List<PendingTranslationRow>();
            var deduplicationKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var seed in seedItems ?? Enumerable.Empty<TranslationSeedItem>())
            {
                if (string.IsNullOrWhiteSpace(seed?.Store) || seed.ItemId == Guid.Empty)
                {
                    throw new InvalidOperationException("The translation seed has no declared store.");
                }

                var itemId = seed.ItemId;
                foreach (var mapping in mappings ?? Enumerable.Empty<LanguageMapping>())
                {
                    if (string.IsNullOrWhiteSpace(mapping?.SourceLanguage)
                        || string.IsNullOrWhiteSpace(mapping.TargetLanguage))
                    {
                        throw new InvalidOperationException("A translation language mapping is incomplete.");
                    }

                    if (!TranslationLanguageCodes.TryNormalize(mapping.SourceLanguage, out var sourceLanguage)
                        || !TranslationLanguageCodes.TryNormalize(mapping.TargetLanguage, out var targetLanguage))
                    {
                        throw new InvalidOperationException("A translation language mapping is invalid.");
                    }

                    // The source must be readable in the seed's own store, and it must resolve to
                    // the exact store, item and locale requested; a source answered from another
                    // coordinate is rejected.
                    var source = ContractStructureReads.Describe(seed.Store, itemId, sourceLanguage);
                    if (source == null)
                    {
                        throw new InvalidOperationException("The translation source cannot be read in store " + seed.Store);
                    }

                    if (!string.Equals(source.Reference.StoreId, seed.Store, StringComparison.Ordinal)
                        || source.Reference.ItemId != itemId
                        || !string.Equals(source.Reference.Locale, sourceLanguage, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The translation source resolved to a different coordinate.");
                    }

                    // Prefixing the store length keeps the key unambiguous even if a store name
                    // contains '|'. Example: store "web", item g, S→T gives "3:web|g|S|T"; listing
                    // S→T twice for that seed adds only one row.
                    var key = seed.Store.Length.ToString() + ":" + seed.Store + "|" +
                              itemId.ToString("D") + "|" + sourceLanguage + "|" + targetLanguage;
                    if (!deduplicationKeys.Add(key))
                    {
                        continue;
                    }

                    pendingRows.Add(new PendingTranslationRow
                    {
                        Store = seed.Store,
                        ItemId = itemId,
                        SourceLanguage = sourceLanguage,
                        TargetLanguage = targetLanguage,
                        Metadata = batch.Metadata
                    });
                }
            }

            return pendingRows;
        }

        /// <summary>
        /// Claims at most the job limit minus rows already running locally, with the limit raised
        /// to at least 1. Example: limit 4 with 3 local rows allows one claim, and with 4 local
        /// rows nothing is claimed this pass. The queue manager also gets the per-batch limit, the
        /// heartbeat TTL and the live instance ids for the claim.
        /// </summary>
        private async Task ClaimAndDispatchAsync(CancellationToken cancellationToken)
        {
            var globalLimit = Math.Max(1, _jobManager.GetMaxConcurrentJobs());
            int localActiveCount;
            lock (_localActiveRows)
            {
                localActiveCount = _localActiveRows.Count;
            }

            var claimCapacity = Math.Max(0, globalLimit - localActiveCount);
            if (claimCapacity <= 0)
            {
                return;
            }

            var heartbeatTtl = _clusterRuntime?.Options?.InstanceHeartbeatTtl ?? DefaultHeartbeatTtl;
            var liveInstanceIds = GetLiveInstanceIds(heartbeatTtl);
            var claimed = await _queueManager.ClaimAvailableRowsAsync(
                _workerId,
                claimCapacity,
                _jobManager.GetMaxConcurrentJobsPerBatch(),
                heartbeatTtl,
                liveInstanceIds);
            foreach (var row in claimed)
            {
                lock (_localActiveRows)
                {
                    // A row already tracked locally is not started again; the set is the only
                    // guard against running the same claim twice in this process.
                    if (!_localActiveRows.Add(row.Id))
                    {
                        continue;
                    }
                }

                // Fire-and-forget: each row runs independently, and ProcessClaimedRowAsync handles
                // its own errors and slot release.
                _ = Task.Run(() => ProcessClaimedRowAsync(row, cancellationToken), cancellationToken);
            }
        }

        /// <summary>
        /// Always returns at least this worker's id. Registry failures or an empty registry fall
        /// back to that id alone, and otherwise the id is appended when it is missing, compared
        /// ignoring case.
        /// </summary>
        private IReadOnlyCollection<string> GetLiveInstanceIds(TimeSpan ttl)
        {
            try
            {
                var liveInstances = _clusterRegistryStore?.GetLiveInstances(ttl);
                if (liveInstances == null || liveInstances.Count == 0)
                {
                    return new[] { _workerId };
                }

                var ids = liveInstances
                    .Select(x => x.InstanceId)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
                if (!ids.Any(x => string.Equals(x, _workerId, StringComparison.OrdinalIgnoreCase)))
                {
                    ids.Add(_workerId);
                }

                return ids;
            }
            catch (Exception ex)
            {
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, TranslationTables))
                    {
                        return new[] { _workerId };
                    }

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return new[] { _workerId };
                }

                _traceLog.Warn<TranslationQueueService>("Could not read live cluster instances for translation queue: " + ex.Message);
                return new[] { _workerId };
            }
        }

        /// <summary>
        /// Runs one claimed row under a token linked to the service token, so either shutdown or a
        /// lost heartbeat cancels the translation. The heartbeat starts before any work and is
        /// stopped and awaited in finally. Every outcome removes the row from _localActiveRows and
        /// signals the loop.
        /// </summary>
        private async Task ProcessClaimedRowAsync(TranslationRecord row, CancellationToken serviceToken)
        {
            using var rowCts = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
            var heartbeatTask = RunHeartbeatAsync(row.Id, rowCts);

            try
            {
                // A row without a batch id uses Guid.Empty, so those rows share one concurrency
                // key and a batch lookup for the empty id.
                var batchId = row.BatchId.GetValueOrDefault();
                await _jobManager.RunWithConcurrencyAsync(
                    TranslationGuid.Normalize(batchId),
                    async () =>
                    {
                        var batch = await _batchManager.GetBatchAsync(batchId);
                        var service = FindServiceByName(batch?.Provider);
                        // An unknown provider or an unusable initiator marks only this row as an
                        // error and then runs the batch completion check so the batch can still
                        // finish.
                        if (service == null)
                        {
                            await _queueManager.MarkErrorAsync(
                                row.Id,
                                _workerId,
                                "Translation provider '" + batch?.Provider + "' not found.");
                            await BatchNotificationManager.Shared.CheckBatchCompletion(batchId);
                            return;
                        }

                        if (!IsUsableUserName(batch?.InitiatedByUser))
                        {
                            await _queueManager.MarkErrorAsync(row.Id, _workerId, "No valid execution user for queued translation.");
                            await BatchNotificationManager.Shared.CheckBatchCompletion(batchId);
                            return;
                        }

                        var session = CreateQueuedExecutionSession(batch);
                        await RunForInitiatorAsync(
                            batch,
                            "translation job " + row.Id.ToString(),
                            new[]
                            {
                                new ContentRef(row.Store, row.ItemId, row.SourceLanguage, VersionSelector.Current),
                                new ContentRef(row.Store, row.ItemId, row.TargetLanguage, VersionSelector.Current)
                            },
                            async () =>
                            {
                                // rowCts.Token is the linked token, so a failed heartbeat touch
                                // cancels the translation in progress.
                                await _translator.TranslateQueued(
                                    row,
                                    service,
                                    session,
                                    "job-" + row.Id,
                                    _workerId,
                                    rowCts.Token);
                                return true;
                            });
                    });
            }
            catch (Exception ex)
            {
                _traceLog.Error<TranslationQueueService>("Queued translation row " + row.Id.ToString() + " failed", ex);
                // Marking the error can fail too, for example when storage is unavailable; that
                // failure is only logged, so the finally block still frees the slot.
                try
                {
                    await _queueManager.MarkErrorAsync(row.Id, _workerId, ex.ToString());
                    if (row.BatchId.HasValue)
                    {
                        await BatchNotificationManager.Shared.CheckBatchCompletion(row.BatchId.Value);
                    }
                }
                catch (Exception markEx)
                {
                    _traceLog.Error<TranslationQueueService>("Could not mark queued translation row " + row.Id.ToString() + " as failed", markEx);
                }
            }
            finally
            {
                // Stops the heartbeat loop; awaiting it afterwards ensures no more touches are
                // sent once the slot is released.
                rowCts.Cancel();
                try
                {
                    await heartbeatTask;
                }
                catch
                {
                    // Best-effort shutdown for the row-local heartbeat.
                }

                lock (_localActiveRows)
                {
                    _localActiveRows.Remove(row.Id);
                }

                SignalWorkAvailable();
            }
        }

        /// <summary>
        /// Touches the row every HeartbeatInterval until cancelled. A touch returning false cancels
        /// rowCts, which also cancels the translation, and ends the loop. Exceptions from the touch
        /// are logged through the gate or trace log and retried after the interval, so only a false
        /// touch or cancellation stops it.
        /// </summary>
        private async Task RunHeartbeatAsync(Guid rowId, CancellationTokenSource rowCts)
        {
            var cancellationToken = rowCts.Token;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var touched = await _queueManager.TouchHeartbeatAsync(rowId, _workerId);
                    if (!touched)
                    {
                        rowCts.Cancel();
                        break;
                    }

                    await Task.Delay(HeartbeatInterval, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, TranslationTables))
                        {
                            try
                            {
                                await Task.Delay(HeartbeatInterval, cancellationToken);
                            }
                            catch
                            {
                                break;
                            }

                            continue;
                        }

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                        try
                        {
                            await Task.Delay(HeartbeatInterval, cancellationToken);
                        }
                        catch
                        {
                            break;
                        }

                        continue;
                    }

                    _traceLog.Warn<TranslationQueueService>("Failed to touch translation heartbeat for row " + rowId.ToString() + ": " + ex.Message);
                    try
                    {
                        await Task.Delay(HeartbeatInterval, cancellationToken);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a session for the initiator. InitiatorSessionId stays Guid.Empty when blank or
        /// not a GUID, because TryParse writes Guid.Empty on failure.
        /// </summary>
        private static EditSession CreateQueuedExecutionSession(TranslationBatch batch)
        {
            var initiatorSessionId = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(batch?.InitiatorSessionId))
            {
                Guid.TryParse(batch.InitiatorSessionId, out initiatorSessionId);
            }

            var initiator = batch?.InitiatedByUser;
            return new EditSession
            {
                SessionId = initiatorSessionId,
                AccountName = initiator,
                User = new User { Name = initiator }
            };
        }

        private static bool IsUsableUserName(string userName)
        {
            // The anonymous check runs first and rejects null or blank names, so Contains is never
            // called on null. Only names with a backslash pass, such as "domain\name"; a bare
            // "admin" is rejected.
            return !IsAnonymousUser(userName) && userName.Contains("\\");
        }

        private static bool IsAnonymousUser(string userName)
        {
            return string.IsNullOrWhiteSpace(userName) || AccountNames.IsAnonymous(userName);
        }

        /// <summary>
        /// Matches a provider by service name ignoring case first, then by the "Display Name" field
        /// of each provider's stored configuration, returning the first match.
        /// </summary>
        private ITranslationService FindServiceByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var direct = _translationServices.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (direct != null)
            {
                return direct;
            }

            foreach (var service in _translationServices)
            {
                var config = _translationProviders?.Get(service.Name);
                var displayName = config?.GetField("Display Name");
                if (!string.IsNullOrWhiteSpace(displayName) && displayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return service;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the cluster instance id. Otherwise it builds "local-&lt;machine&gt;-" plus 12
        /// hex characters, taken from the first 6 bytes of the SHA-256 of the base directory, and
        /// lowercases the result. Different install folders on one machine therefore get different
        /// ids.
        /// </summary>
        private string ResolveWorkerId()
        {
            if (!string.IsNullOrWhiteSpace(_clusterRuntime?.Options?.InstanceId))
            {
                return _clusterRuntime.Options.InstanceId;
            }

            var machineName = string.IsNullOrWhiteSpace(Environment.MachineName)
                ? "unknown"
                : Environment.MachineName.Trim();
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(baseDirectory));
            var hashBuilder = new System.Text.StringBuilder(12);
            for (int i = 0; i < hashBytes.Length && hashBuilder.Length < 12; i++)
            {
                hashBuilder.Append(hashBytes[i].ToString("x2"));
            }

            return ("local-" + machineName + "-" + hashBuilder).ToLowerInvariant();
        }

        public static string SerializeLanguageMappings(IEnumerable<LanguageMapping> mappings)
        {
            // A null input serializes as an empty JSON array, not as null.
            return JsonConvert.SerializeObject(mappings?.ToList() ?? new List<LanguageMapping>());
        }

        public static TranslationQueueService Resolve()
        {
            // Returns null when no service provider is set or the service is not registered.
            return ServiceLocator.ServiceProvider?.GetService<TranslationQueueService>();
        }
    }

    /// <summary>
    /// A claimed queue row; ProcessClaimedRowAsync uses Id, BatchId, Store, ItemId and both
    /// languages.
    /// </summary>
    public class TranslationRecord
    {
        public Guid Id { get; set; }
        public long SequenceId { get; set; }
        public Guid ItemId { get; set; }
        public string Store { get; set; }
        public string TargetLanguage { get; set; }
        public string SourceLanguage { get; set; }
        public string Status { get; set; }
        public DateTime Timestamp { get; set; }
        public string Hash { get; set; }
        public string Message { get; set; }
        public Guid? BatchId { get; set; }
        public string Metadata { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string WorkerInstanceId { get; set; }
        public DateTime? ClaimedAtUtc { get; set; }
        public DateTime? LastHeartbeatUtc { get; set; }
        public int AttemptCount { get; set; }
        public decimal? TotalCost { get; set; }
        public long Version { get; set; }
    }

    public class TranslationSeedItem
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }

        /// <summary>
        /// Throws ArgumentException unless the store is non-blank, at most 450 characters, free of
        /// leading or trailing whitespace and of NUL characters, and the item id is not empty.
        /// Example: " web" fails because trimming changes it.
        /// </summary>
        internal static void Validate(string store, Guid itemId)
        {
            if (string.IsNullOrWhiteSpace(store)
                || store.Length > 450
                || !string.Equals(store, store.Trim(), StringComparison.Ordinal)
                || store.IndexOf('\0') >= 0
                || itemId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Translation requires an explicit store and item coordinate; unresolved legacy rows cannot be translated.");
            }
        }
    }
}
