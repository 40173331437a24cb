/*
 * Tracks in memory which edit sessions follow each translation batch, pushes batch updates to them
 * over websockets, and ends a batch and announces its completion once. A session follows a batch
 * by subscribing or by being registered as its initiator. SessionsOf merges both groups and keeps
 * only ids that are non-empty GUIDs. CheckBatchCompletion reads the queue's progress and the
 * stored batch, marks the batch Completed or Error, and hands off to NotifyBatchCompletedAsync.
 * There, the _completed set lets only the first announcement per batch through until
 * ResetBatchCompletion clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.DependencyInjection;
using Ixrovik.Realtime;
using Ixrovik.Triggers;
using Newtonsoft.Json;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Tells the edit sessions that follow a batch what happens to it: the sessions subscribed to the batch
    /// and the session that started it. Ends a batch once none of its rows is left to run, and announces its
    /// completion once, to those sessions and to the agents subscribed to "translation-batch-completed".
    /// </summary>
    public class BatchNotificationManager
    {
        public const string CompletedTrigger = "translation-batch-completed";

        /// <summary>
        /// Maps a batch key to the set of session ids subscribed to it. The inner dictionary acts
        /// as a concurrent set whose value is always 0, and both levels ignore case.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _subscribers =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a batch key to the session that started the batch. A later registration for the
        /// same batch replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _initiators =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the batch keys whose completion has been announced. TryAdd on this set is the
        /// once-only gate in NotifyBatchCompletedAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _completed =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        public static BatchNotificationManager Shared { get; } = new BatchNotificationManager();

        /// <summary>
        /// Gives null when no provider is set or the service is not registered, so every caller
        /// here checks for null or falls back.
        /// </summary>
        private static T Service<T>() where T : class
        {
            return ServiceLocator.ServiceProvider?.GetService(typeof(T)) as T;
        }

        public void SubscribeToBatch(string sessionId, string batchId)
        {
            // Keys go through TranslationGuid.Normalize, as in every other method here, so
            // subscribers and notifiers meet on the same key. A null key or a blank session stores
            // nothing.
            var key = TranslationGuid.Normalize(batchId);
            if (key == null || string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            _subscribers.GetOrAdd(key, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase))[sessionId] = 0;
        }

        public void UnsubscribeFromBatch(string sessionId, string batchId)
        {
            var key = TranslationGuid.Normalize(batchId);
            if (key != null && sessionId != null && _subscribers.TryGetValue(key, out var sessions))
            {
                sessions.TryRemove(sessionId, out _);
            }
        }

        public void RegisterBatchInitiator(Guid batchId, string sessionId)
        {
            if (batchId != Guid.Empty && !string.IsNullOrWhiteSpace(sessionId))
            {
                _initiators[TranslationGuid.Normalize(batchId)] = sessionId;
            }
        }

        /// <summary>Lets a batch that runs again (a retry) announce its completion again.</summary>
        public void ResetBatchCompletion(Guid batchId)
        {
            // Clearing the gate lets the next NotifyBatchCompletedAsync for this batch through.
            // Subscribers and the initiator stay as they were.
            _completed.TryRemove(TranslationGuid.Normalize(batchId) ?? string.Empty, out _);
        }

        private IEnumerable<string> SessionsOf(string batchKey, string initiatorSessionId = null)
        {
            // Copies the keys into a new list, so adding the initiators below does not touch the
            // subscription set.
            var sessions = _subscribers.TryGetValue(batchKey, out var subscribed) ? subscribed.Keys.ToList() : new List<string>();
            if (_initiators.TryGetValue(batchKey, out var initiator))
            {
                sessions.Add(initiator);
            }

            if (!string.IsNullOrWhiteSpace(initiatorSessionId))
            {
                sessions.Add(initiatorSessionId);
            }

            // Drops ids that are not non-empty GUIDs and removes duplicates ignoring case.
            // Example: subscriber A, stored initiator A and caller's session a give one message to
            // A, while a subscriber "x1" is dropped.
            return sessions.Where(session => Guid.TryParse(session, out var id) && id != Guid.Empty).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        public Task NotifyBatchUpdate(Guid? batchId, string type, object payload)
        {
            // A null id is passed on as Guid.Empty. Nothing is sent when normalising gives null.
            var key = TranslationGuid.Normalize(batchId ?? Guid.Empty);
            if (key == null)
            {
                return Task.CompletedTask;
            }

            foreach (var session in SessionsOf(key))
            {
                Websockets.SendMessageToSession(session, new Message { Type = type, Payload = payload });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the batch once no row of it is pending or in progress (Error when a row failed), and
        /// announces its completion.
        /// </summary>
        public async Task CheckBatchCompletion(Guid? batchId)
        {
            // Returns early for a missing or empty id and for a batch already announced, so calls
            // after completion do no database work.
            if (!batchId.HasValue || batchId.Value == Guid.Empty || _completed.ContainsKey(TranslationGuid.Normalize(batchId.Value)))
            {
                return;
            }

            // Builds its own queue manager when none is registered, passing a trace log that may
            // be null.
            var queue = Service<TranslationQueueManager>() ?? new TranslationQueueManager(Service<ITraceLog>());
            var progress = await queue.GetProgressAsync(batchId.Value);
            // An active row, or rows still being materialised from the batch's seed items, means
            // the batch is not done yet; a later call checks again.
            if (progress.Active > 0 || progress.Materializing)
            {
                return;
            }

            var batches = new TranslationBatchManager(Service<ITraceLog>());
            var batch = await batches.GetBatchAsync(batchId.Value);
            if (batch == null)
            {
                return;
            }

            // The update succeeds only for a batch that has not ended, so of two concurrent checks
            // at most one gets true and rereads the batch for fresh counters. On false, the batch
            // read above is used as it is, and the announcement still goes out unless _completed
            // already holds the key.
            if (await batches.MarkBatchCompletedAsync(batch.Id, markAsError: batch.ErrorJobs > 0))
            {
                batch = await batches.GetBatchAsync(batch.Id);
            }

            await NotifyBatchCompletedAsync(batch.Id, batch.CompletedJobs, batch.ErrorJobs, progress.Aborted,
                batch.InitiatorSessionId, batch.InitiatedByUser, batch.Provider, batch.Metadata, "BatchNotificationManager.CheckBatchCompletion");
        }

        /// <summary>
        /// Announces a batch's completion, once: to its sessions and to the "translation-batch-completed" trigger.
        /// </summary>
        public async Task NotifyBatchCompletedAsync(Guid batchId, int completed, int errors, int aborted, string sessionId,
            string user, string provider, string metadata, string source)
        {
            var key = TranslationGuid.Normalize(batchId);
            // TryAdd succeeds for only one caller per key, so repeated or concurrent calls
            // announce once. The key stays until ResetBatchCompletion removes it.
            if (key == null || !_completed.TryAdd(key, 0))
            {
                return;
            }

            var payload = new
            {
                batchId = key,
                completedJobs = completed,
                errorJobs = errors,
                abortedJobs = aborted,
                initiatedByUser = user,
                provider,
                metadata
            };
            // The caller's session is added to the subscribers and the stored initiator, so the
            // session that started the batch is told even if it never subscribed.
            foreach (var session in SessionsOf(key, sessionId))
            {
                Websockets.SendMessageToSession(session, new Message { Type = CompletedTrigger, Payload = payload });
            }

            Service<ITraceLog>()?.Info<BatchNotificationManager>($"Batch {key} completed ({completed} completed, {errors} errors, {aborted} aborted), from {source}");
            var triggers = Service<IAgentTriggerService>();
            if (triggers != null)
            {
                // Agents receive the same payload as JSON. Without a registered trigger service,
                // only the sessions are told.
                await triggers.PublishAsync(CompletedTrigger, JsonConvert.SerializeObject(payload));
            }
        }
    }
}
