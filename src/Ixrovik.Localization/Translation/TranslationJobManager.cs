using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Tracks running jobs by key and throttles them with a global semaphore and an optional
    /// semaphore per batch.
    /// </summary>
    public class TranslationJobManager
    {
        private readonly TranslationSettings _translationSettings;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Replaced, not resized, when the global limit changes; callers already waiting keep the
        /// old instance.
        /// </summary>
        private SemaphoreSlim GlobalSemaphore;
        private readonly ConcurrentDictionary<string, SemaphoreSlim> BatchSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly List<string> _runningJobs = new List<string>();

        // Cached limits and semaphore recreation support
        private int _cachedGlobalLimit;
        private int _cachedPerBatchLimit;

        public TranslationJobManager(TranslationSettings translationSettings, ITraceLog traceLog)
        {
            _translationSettings = translationSettings;
            _traceLog = traceLog;
            _cachedGlobalLimit = _translationSettings.GetMaxConcurrentTranslationJobs();
            _cachedPerBatchLimit = _translationSettings.GetMaxConcurrentJobsPerBatch();
            GlobalSemaphore = new SemaphoreSlim(_cachedGlobalLimit, _cachedGlobalLimit);
        }

        /// <summary>
        /// A per-batch limit of 0 or less disables batch throttling, and so does a missing or
        /// unparsable batch ID.
        /// </summary>
        private SemaphoreSlim GetBatchSemaphore(string batchId)
        {
            batchId = TranslationGuid.Normalize(batchId);
            int perBatch = _cachedPerBatchLimit;
            if (perBatch <= 0 || string.IsNullOrEmpty(batchId))
                return null;

            // An existing batch semaphore is reused unchanged, so a new per-batch limit reaches
            // only batches seen after the change.
            return BatchSemaphores.GetOrAdd(batchId, _ => new SemaphoreSlim(perBatch, perBatch));
        }

        public int GetMaxConcurrentJobs()
        {
            RefreshLimitsIfChanged();
            // Reported as at least 1 even if the cached value is not positive.
            return _cachedGlobalLimit <= 0 ? 1 : _cachedGlobalLimit;
        }

        public int GetMaxConcurrentJobsPerBatch()
        {
            RefreshLimitsIfChanged();
            return _cachedPerBatchLimit;
        }

        /// <summary>
        /// Wait for both the batch semaphore and the global semaphore, execute the job, then release locks.
        /// </summary>
        /// <param name="batchId">The normalized batch GUID, or null for individual jobs.</param>
        /// <param name="job">The job logic to execute while holding the locks.</param>
        public async Task RunWithConcurrencyAsync(string batchId, Func<Task> job)
        {
            batchId = TranslationGuid.Normalize(batchId);
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            // Refresh limits before acquiring semaphores so limit changes take effect immediately
            RefreshLimitsIfChanged();

            SemaphoreSlim batchSemaphore = GetBatchSemaphore(batchId);
            // Captured once, so the release below targets the instance waited on even if a refresh
            // swaps GlobalSemaphore meanwhile.
            SemaphoreSlim globalSemaphore = GlobalSemaphore;

            // The batch slot is taken first, so jobs held back by their batch's cap do not occupy
            // global slots while waiting.
            if (batchSemaphore != null)
            {
                await batchSemaphore.WaitAsync().ConfigureAwait(false);
            }
            try
            {
                await globalSemaphore.WaitAsync().ConfigureAwait(false);

                await job().ConfigureAwait(false);
            }
            finally
            {
                if (batchSemaphore != null)
                {
                    batchSemaphore.Release();
                }
                globalSemaphore.Release();
            }
        }

        private void RefreshLimitsIfChanged()
        {
            int latestGlobal = _translationSettings.GetMaxConcurrentTranslationJobs();
            // A non-positive global setting is ignored and the previous limit and semaphore are
            // kept.
            if (latestGlobal != _cachedGlobalLimit && latestGlobal > 0)
            {
                Interlocked.Exchange(ref _cachedGlobalLimit, latestGlobal);
                GlobalSemaphore = new SemaphoreSlim(latestGlobal, latestGlobal);
            }

            int latestPerBatch = _translationSettings.GetMaxConcurrentJobsPerBatch();
            // Taken as is, including 0 or negative, which turns batch throttling off.
            Interlocked.Exchange(ref _cachedPerBatchLimit, latestPerBatch);
        }

        private static string RequireStore(string store)
        {
            if (string.IsNullOrWhiteSpace(store))
                throw new ArgumentException("An explicit translation store is required.", nameof(store));
            return store;
        }

        /// <summary>
        /// Checks if a translation job for the specified item, language, and batch is already running.
        /// </summary>
        /// <param name="store">The store that owns the item.</param>
        /// <param name="itemId">The parent or item ID.</param>
        /// <param name="language">The target language code.</param>
        /// <param name="batchId">The batch ID, or null/empty for individual jobs.</param>
        /// <returns>True if a job is actively running for this combination.</returns>
        public bool IsJobRunning(string store, Guid itemId, string language, string batchId = null)
        {
            batchId = TranslationGuid.Normalize(batchId) ?? string.Empty;
            lock (_runningJobs)
            {
                return _runningJobs.Contains($"{RequireStore(store)}|{itemId}-{language}|{batchId}");
            }
        }

        /// <summary>
        /// A three-argument call binds here, not to the overload above, because C# prefers
        /// candidates without omitted optional parameters; this one matches every batch.
        /// </summary>
        public bool IsJobRunning(string store, Guid itemId, string language)
        {
            // A null language never matches, whereas the overload above would look for an empty
            // language part.
            if (language == null)
            {
                return false;
            }
            // The key begins with the store and item before the hyphen; generated GUIDs cannot collide.
            string prefix = $"{RequireStore(store)}|{itemId}-{language}|";
            lock (_runningJobs)
            {
                return System.Linq.Enumerable.Any(_runningJobs, k => k != null && k.StartsWith(prefix, System.StringComparison.Ordinal));
            }
        }

        public string CreateJob(Func<string, Task> jobFactory, string store, Guid itemId, string language, string batchId = null, string jobId = null)
        {
            RefreshLimitsIfChanged();
            batchId = TranslationGuid.Normalize(batchId);
            // The default ID is "job-" followed by the current UTC tick count.
            jobId = string.IsNullOrWhiteSpace(jobId) ? "job-" + DateTime.UtcNow.Ticks : jobId;
            string key = $"{RequireStore(store)}|{itemId}-{language}|{batchId ?? string.Empty}";
            // Registered before the task starts, so IsJobRunning reports the job as soon as this
            // returns.
            lock (_runningJobs)
            {
                // The list keeps duplicates, so two jobs with the same key each stay counted until
                // each removes one entry.
                _runningJobs.Add(key);
            }

            // Capture the requesting person on the request task; the background job runs under a
            // Task.Run task whose scope the request task's render scope must not reach.
            ActingSubject person = PersonReadRoute.ServingPerson();

            // Fire and forget; this method returns the job ID without waiting for the job to
            // start.
            Task.Run(async () =>
            {
                try
                {
                    await RunWithConcurrencyAsync(batchId, async () =>
                    {
                        await PersonReadRoute.RunInOwnScopeAsync(person, ContractGatedReads.Stores, async () =>
                        {
                            await jobFactory(jobId).ConfigureAwait(false);
                            return 0;
                        }).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _traceLog?.Error<TranslationJobManager>($"Translation job {jobId} failed for item {itemId} language {language} batch {batchId ?? "none"}", ex);
                }
                finally
                {
                    // Runs on success, failure or throttling error, so a key never outlives its
                    // job.
                    lock (_runningJobs)
                    {
                        _runningJobs.Remove(key);
                    }
                }
            });

            return jobId;
        }
    }
}
