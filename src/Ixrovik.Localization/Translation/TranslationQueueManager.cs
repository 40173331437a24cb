/*
 * Keeps a SQL Server translation queue of batches, seed items and per-language rows, and the
 * claims that workers hold on those rows. CreateBatchQueueAsync stores seed items under a new
 * collection id and then the batch that names them. FindBatchesNeedingMaterializationAsync,
 * GetSeedItemsAsync, CreatePendingRowsAsync and MarkMaterializationConsumedAsync are then called
 * in that order to turn a batch into Pending rows. Workers take rows with ClaimAvailableRowsAsync,
 * renew them with TouchHeartbeatAsync and end them with MarkCompletedAsync or MarkErrorAsync; each
 * of these later writes matches only the row the same worker still holds. Each call opens its own
 * connection, and no transaction spans two statements.
 */
using Ixrovik.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// The durable translation queue: queued batches with their seed items, one row per item and
    /// language mapping, and the claims, heartbeats and outcomes of the workers that run the rows.
    /// Every write of a worker names the worker, so a row whose claim was lost cannot be completed by it.
    /// </summary>
    public class TranslationQueueManager
    {
        /// <summary>
        /// The row column list used by the candidate query in ClaimAvailableRowsAsync; Version is
        /// cast to bigint here and in the claim's WHERE, so the value read and the value compared
        /// have the same type.
        /// </summary>
        private const string RowColumns =
            "Id, SequenceId, Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, " +
            "WorkerInstanceId, ClaimedAtUtc, LastHeartbeatUtc, AttemptCount, TotalCost, CAST(Version AS bigint) AS Version";

        /// <summary>
        /// Every write a worker makes after its claim uses this guard. If the row was aborted,
        /// finished or reclaimed by another worker, the UPDATE matches zero rows, and its caller
        /// returns false or null instead of overwriting the row.
        /// </summary>
        private const string OwnedRow = "Id = @Id AND WorkerInstanceId = @WorkerId AND Status = 'In Progress'";

        /// <summary>
        /// May be null; every log call here uses ?. on it.
        /// </summary>
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Called once per statement, and each connection is disposed by the using in ExecuteAsync
        /// or QueryAsync.
        /// </summary>
        private readonly Func<SqlConnection> _connections;

        public TranslationQueueManager(ITraceLog traceLog)
            : this(traceLog, () => new SqlConnection(IxrovikConnectionStringResolver.GetConnectionString()))
        {
        }

        /// <summary>
        /// Lets a caller supply the connection factory; a null factory throws here rather than at
        /// the first query.
        /// </summary>
        internal TranslationQueueManager(ITraceLog traceLog, Func<SqlConnection> connections)
        {
            _traceLog = traceLog;
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Blank input, malformed JSON and the JSON literal null all give an empty list, and null
        /// entries are dropped, so "[null, {…}]" yields one mapping. This method never throws a
        /// JsonException.
        /// </summary>
        public static List<LanguageMapping> DeserializeLanguageMappings(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<LanguageMapping>();
            }

            try
            {
                return (JsonConvert.DeserializeObject<List<LanguageMapping>>(json) ?? new List<LanguageMapping>())
                    .Where(mapping => mapping != null)
                    .ToList();
            }
            catch (JsonException)
            {
                return new List<LanguageMapping>();
            }
        }

        /// <summary>
        /// Returns the affected-row count, which callers compare with 1 to tell whether their
        /// guarded UPDATE won.
        /// </summary>
        private async Task<int> ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);
                var command = new SqlCommand(sql, connection);
                foreach (var parameter in parameters)
                {
                    // A SqlParameter whose Value is null is not sent and makes the command fail,
                    // so a null becomes DBNull and is stored as SQL NULL.
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }

                return await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Reads every record into a list before the connection is disposed, so the returned list
        /// does not depend on an open reader.
        /// </summary>
        private async Task<List<T>> QueryAsync<T>(string sql, Func<System.Data.IDataRecord, T> read, params (string Name, object Value)[] parameters)
        {
            var result = new List<T>();
            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);
                var command = new SqlCommand(sql, connection);
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        result.Add(read(reader));
                    }
                }
            }

            return result;
        }

        private Task<TranslationRecord> GetRowAsync(Guid id)
        {
            // Rereads the row through TranslationManager with the same connection factory and log;
            // each call makes a new manager.
            return new TranslationManager(_traceLog, _connections).GetTranslationById(id);
        }

        /// <summary>
        /// Queues a batch: its seed items first, then the batch, which names them and its language mappings.
        /// </summary>
        public async Task CreateBatchQueueAsync(TranslationBatch batch, IEnumerable<TranslationSeedItem> seeds, string languageMappingsJson)
        {
            // A null sequence counts as no seeds. A null seed is validated as a null store with
            // Guid.Empty.
            var items = (seeds ?? Enumerable.Empty<TranslationSeedItem>()).ToList();
            // All seeds are validated before the first insert, so a failure raised here leaves no
            // seed rows behind.
            foreach (var seed in items)
            {
                TranslationSeedItem.Validate(seed?.Store, seed?.ItemId ?? Guid.Empty);
            }

            // One id per call, shared by every chunk; an empty seed list still gets an id and a
            // batch, but no seed rows.
            var collectionId = Guid.NewGuid();
            // Chunks of 500 rows use 3 parameters each plus @CollectionId, which is 1,501
            // parameters and stays below SQL Server's 2,100 limit. For example, 1,200 seeds give
            // chunks starting at 0, 500 and 1,000, of sizes 500, 500 and 200.
            for (var start = 0; start < items.Count; start += 500)
            {
                var chunk = items.Skip(start).Take(500).ToList();
                var parameters = new List<(string, object)> { ("@CollectionId", collectionId) };
                var values = new List<string>();
                for (var i = 0; i < chunk.Count; i++)
                {
                    values.Add($"(@CollectionId, @P{i}, @S{i}, @I{i})");
                    // Position is the index in the whole list, not in the chunk, so the first seed
                    // of the third chunk gets 1000, and GetSeedItemsAsync restores the caller's
                    // order.
                    parameters.Add(("@P" + i, start + i));
                    parameters.Add(("@S" + i, chunk[i].Store));
                    parameters.Add(("@I" + i, chunk[i].ItemId));
                }

                await ExecuteAsync("INSERT INTO [Ixrovik.TranslationSeedItems] (CollectionId, Position, Store, ItemId) VALUES " +
                                   string.Join(", ", values), parameters.ToArray());
            }

            // Written onto the caller's object, which shows both values after the call.
            batch.ItemCollectionId = collectionId;
            batch.LanguageMappingsJson = languageMappingsJson;
            // The batch is saved only after every seed chunk, so it never names a collection whose
            // rows are still being inserted.
            await new TranslationBatchManager(_traceLog, _connections).CreateBatchAsync(batch);
        }

        public Task<List<TranslationSeedItem>> GetSeedItemsAsync(Guid collectionId)
        {
            return QueryAsync(
                "SELECT Store, ItemId FROM [Ixrovik.TranslationSeedItems] WHERE CollectionId = @CollectionId ORDER BY Position",
                reader =>
                {
                    var seed = new TranslationSeedItem { Store = reader["Store"] as string, ItemId = (Guid)reader["ItemId"] };
                    // Each stored seed goes through the same validation as on insert; a DBNull
                    // Store is read as null.
                    TranslationSeedItem.Validate(seed.Store, seed.ItemId);
                    return seed;
                },
                ("@CollectionId", collectionId));
        }

        /// <summary>
        /// The queued batches whose rows have not been created yet, oldest first.
        /// </summary>
        public Task<List<TranslationBatch>> FindBatchesNeedingMaterializationAsync()
        {
            // A batch is listed when it has a seed collection, has no rows yet (MaterializedJobs
            // is null) and is not finished or aborted (CompletedAtUtc is null). AbortBatchAsync
            // sets CompletedAtUtc, so an aborted batch that had no rows yet never gets any.
            return QueryAsync(
                "SELECT " + TranslationBatchManager.BatchColumns + " FROM [Ixrovik.TranslationBatches] " +
                "WHERE ItemCollectionId IS NOT NULL AND MaterializedJobs IS NULL AND CompletedAtUtc IS NULL ORDER BY CreatedAtUtc",
                TranslationBatchManager.ReadBatch);
        }

        /// <summary>
        /// Inserts one Pending row per job of a batch.
        /// </summary>
        public async Task CreatePendingRowsAsync(Guid batchId, IEnumerable<PendingTranslationRow> rows)
        {
            // Validation covers every row before any insert, the same way as in
            // CreateBatchQueueAsync.
            var pending = (rows ?? Enumerable.Empty<PendingTranslationRow>()).ToList();
            foreach (var row in pending)
            {
                TranslationSeedItem.Validate(row?.Store, row?.ItemId ?? Guid.Empty);
            }

            // Chunks of 300 rows use 5 parameters each plus @BatchId and @Now, which is 1,502
            // parameters. For example, 700 rows give chunks of 300, 300 and 100.
            for (var start = 0; start < pending.Count; start += 300)
            {
                var chunk = pending.Skip(start).Take(300).ToList();
                var parameters = new List<(string, object)> { ("@BatchId", batchId), ("@Now", DateTime.UtcNow) };
                var values = new List<string>();
                for (var i = 0; i < chunk.Count; i++)
                {
                    // Status, Hash, Message and AttemptCount are literals, and every row in a
                    // chunk shares the same @Now timestamp.
                    values.Add($"(@S{i}, @I{i}, @T{i}, @L{i}, 'Pending', @Now, '', '', @BatchId, @M{i}, 0)");
                    parameters.Add(("@S" + i, chunk[i].Store));
                    parameters.Add(("@I" + i, chunk[i].ItemId));
                    parameters.Add(("@T" + i, chunk[i].TargetLanguage));
                    parameters.Add(("@L" + i, chunk[i].SourceLanguage));
                    parameters.Add(("@M" + i, chunk[i].Metadata));
                }

                await ExecuteAsync(
                    "INSERT INTO [Ixrovik.Translations] (Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, AttemptCount) VALUES " +
                    string.Join(", ", values),
                    parameters.ToArray());
            }

            // The count is logged even when it is 0.
            _traceLog?.Info<TranslationQueueManager>($"Queued {pending.Count} translation row(s) for batch {TranslationGuid.Normalize(batchId)}");
        }

        public Task MarkMaterializationConsumedAsync(Guid batchId, int count)
        {
            // Sets both counters only while MaterializedJobs is null, so a second call for the
            // same batch changes nothing. Once it runs, the batch leaves
            // FindBatchesNeedingMaterializationAsync and stops counting as Materializing, so it
            // belongs after CreatePendingRowsAsync.
            return ExecuteAsync(
                "UPDATE [Ixrovik.TranslationBatches] SET MaterializedJobs = @Count, ExpectedJobs = @Count WHERE Id = @Id AND MaterializedJobs IS NULL",
                ("@Id", batchId), ("@Count", count));
        }

        /// <summary>
        /// Sets a batch's counters and total cost from its rows.
        /// </summary>
        public Task RecalculateBatchCountersAsync(Guid batchId)
        {
            // Recounts from the rows instead of adding to the counters, so repeated calls give the
            // same result. For example, 7 Completed, 2 Error and 1 Aborted row give CompletedJobs
            // 7 and ErrorJobs 2. TotalCost sums the rows of every status, and it becomes NULL when
            // no row has a cost.
            return ExecuteAsync(
                "UPDATE [Ixrovik.TranslationBatches] SET " +
                "CompletedJobs = (SELECT COUNT(*) FROM [Ixrovik.Translations] WHERE BatchId = @Id AND Status = 'Completed'), " +
                "ErrorJobs = (SELECT COUNT(*) FROM [Ixrovik.Translations] WHERE BatchId = @Id AND Status = 'Error'), " +
                "TotalCost = (SELECT SUM(TotalCost) FROM [Ixrovik.Translations] WHERE BatchId = @Id) " +
                "WHERE Id = @Id",
                ("@Id", batchId));
        }

        /// <summary>
        /// Counts a batch's rows that are still to run, and tells whether its rows are still to be created.
        /// </summary>
        internal async Task<(int Active, int Aborted, bool Materializing)> GetProgressAsync(Guid batchId)
        {
            // The SELECT has no FROM, so it always returns exactly one row and First cannot throw.
            // An unknown batch id gives (0, 0, false).
            var counts = await QueryAsync(
                "SELECT " +
                "(SELECT COUNT(*) FROM [Ixrovik.Translations] WHERE BatchId = @Id AND Status IN ('Pending', 'In Progress')) AS Active, " +
                "(SELECT COUNT(*) FROM [Ixrovik.Translations] WHERE BatchId = @Id AND Status = 'Aborted') AS Aborted, " +
                "(SELECT COUNT(*) FROM [Ixrovik.TranslationBatches] WHERE Id = @Id AND ItemCollectionId IS NOT NULL AND MaterializedJobs IS NULL AND CompletedAtUtc IS NULL) AS Materializing",
                reader => (Convert.ToInt32(reader["Active"]), Convert.ToInt32(reader["Aborted"]), Convert.ToInt32(reader["Materializing"]) > 0),
                ("@Id", batchId));
            return counts.First();
        }

        /// <summary>
        /// Claims up to <paramref name="capacity"/> rows for a worker: Pending rows, and In Progress rows whose worker
        /// stopped its heartbeat or is no longer live. A batch never has more than <paramref name="maxPerBatch"/> rows
        /// running at once (0 is no limit). A claim is taken only if the row did not change since it was read.
        /// </summary>
        public async Task<List<TranslationRecord>> ClaimAvailableRowsAsync(
            string workerId,
            int capacity,
            int maxPerBatch,
            TimeSpan heartbeatTtl,
            IReadOnlyCollection<string> liveInstanceIds)
        {
            var claimed = new List<TranslationRecord>();
            // A capacity of 0 or less returns at once, without any query.
            if (capacity <= 0)
            {
                return claimed;
            }

            var now = DateTime.UtcNow;
            // The claiming worker always counts as live. With a null list, every other worker's In
            // Progress row becomes reclaimable at once.
            var workers = (liveInstanceIds ?? Array.Empty<string>()).Concat(new[] { workerId }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A heartbeat older than now minus the TTL is stale. The window reads more candidates
            // than capacity, for example 40 for a capacity of 5, to leave room for rows skipped by
            // the per-batch limit or lost to other workers.
            var parameters = new List<(string Name, object Value)> { ("@Expired", now - heartbeatTtl), ("@Window", capacity * 4 + 20) };
            parameters.AddRange(workers.Select((id, index) => ("@Live" + index, (object)id)));
            // Always has at least one entry; two ids give "IN (@Live0, @Live1)".
            var live = "IN (" + string.Join(", ", workers.Select((id, index) => "@Live" + index)) + ")";

            // Counts, per batch, only the rows that a live worker runs under a fresh heartbeat.
            // Rows of dead or stale workers are left out, because they are about to be claimed
            // again.
            var active = (await QueryAsync(
                    "SELECT BatchId, COUNT(*) AS Running FROM [Ixrovik.Translations] WHERE BatchId IS NOT NULL AND Status = 'In Progress' " +
                    "AND LastHeartbeatUtc >= @Expired AND WorkerInstanceId " + live + " GROUP BY BatchId",
                    reader => (BatchId: (Guid)reader["BatchId"], Running: Convert.ToInt32(reader["Running"])),
                    parameters.ToArray()))
                .ToDictionary(entry => entry.BatchId, entry => entry.Running);

            // Rows without a batch are never claimed. This worker's own rows with a fresh
            // heartbeat are excluded, because it is in the live list, but its stale ones can be
            // claimed again. Rows of completed or aborted batches are skipped, and the oldest
            // SequenceId comes first.
            var candidates = await QueryAsync(
                "SELECT " + RowColumns + " FROM [Ixrovik.Translations] t WHERE t.BatchId IS NOT NULL " +
                "AND (t.Status = 'Pending' OR (t.Status = 'In Progress' AND (t.LastHeartbeatUtc IS NULL OR t.LastHeartbeatUtc < @Expired " +
                "OR t.WorkerInstanceId IS NULL OR t.WorkerInstanceId NOT " + live + "))) " +
                "AND EXISTS (SELECT 1 FROM [Ixrovik.TranslationBatches] b WHERE b.Id = t.BatchId AND b.CompletedAtUtc IS NULL) " +
                "ORDER BY t.SequenceId OFFSET 0 ROWS FETCH NEXT @Window ROWS ONLY",
                TranslationManager.ReadTranslationRecord,
                parameters.ToArray());

            foreach (var candidate in candidates)
            {
                if (claimed.Count >= capacity)
                {
                    break;
                }

                // Cannot be null, because the query requires a BatchId.
                var batchId = candidate.BatchId.Value;
                // A batch with no running rows is not in the dictionary, so the count stays 0.
                active.TryGetValue(batchId, out var runningInBatch);
                // With maxPerBatch 2 and one row of batch A already running, candidates A, A, B
                // claim the first A, skip the second and claim B.
                if (maxPerBatch > 0 && runningInBatch >= maxPerBatch)
                {
                    continue;
                }

                // A candidate that someone else changed after the read gives taken = 0 and is
                // skipped. AttemptCount goes up on every claim, reclaims included.
                var taken = await ExecuteAsync(
                    "UPDATE [Ixrovik.Translations] SET Status = 'In Progress', WorkerInstanceId = @WorkerId, ClaimedAtUtc = @Now, " +
                    "LastHeartbeatUtc = @Now, Timestamp = @Now, AttemptCount = AttemptCount + 1 " +
                    "WHERE Id = @Id AND CAST(Version AS bigint) = @Version",
                    ("@Id", candidate.Id), ("@Version", candidate.Version), ("@WorkerId", workerId), ("@Now", now));
                if (taken != 1)
                {
                    continue;
                }

                // Counts the claim against the limit for later candidates in this same call.
                active[batchId] = runningInBatch + 1;
                // This is the status from before the claim, so "In Progress" means the row was
                // taken from a stale or non-live worker.
                if (candidate.Status == "In Progress")
                {
                    _traceLog?.Warn<TranslationQueueManager>($"Reclaimed translation row {candidate.Id} from worker {candidate.WorkerInstanceId}");
                }

                // Reread so the returned record carries the new status, worker and timestamps
                // instead of the candidate's old values.
                claimed.Add(await GetRowAsync(candidate.Id));
            }

            return claimed;
        }

        /// <summary>
        /// Renews the worker's claim on a row; false when the row is no longer the worker's to run.
        /// </summary>
        public async Task<bool> TouchHeartbeatAsync(Guid id, string workerId)
        {
            // Returns false after an abort, a finish or a reclaim by another worker, because
            // OwnedRow no longer matches.
            return await ExecuteAsync(
                "UPDATE [Ixrovik.Translations] SET LastHeartbeatUtc = @Now WHERE " + OwnedRow,
                ("@Id", id), ("@WorkerId", workerId), ("@Now", DateTime.UtcNow)) == 1;
        }

        public async Task<bool> IsAbortedAsync(Guid id)
        {
            var row = await GetRowAsync(id);
            // The comparison ignores case, and a missing row counts as not aborted.
            return string.Equals(row?.Status, "Aborted", StringComparison.OrdinalIgnoreCase);
        }

        public Task<TranslationJobWriteResult> MarkErrorAsync(Guid id, string workerId, string error)
        {
            // Passes no cost, so the COALESCE in FinishAsync keeps any cost already on the row.
            return FinishAsync(id, workerId, "Error", error, null);
        }

        /// <summary>
        /// Records a row's outcome (Completed unless <paramref name="status"/> says otherwise).
        /// </summary>
        /// <returns>The row and its batch, or null when the worker no longer owns the row or it was aborted.</returns>
        public Task<TranslationJobWriteResult> MarkCompletedAsync(Guid id, string workerId, string status, string message, decimal? cost)
        {
            // Any status other than null is written exactly as given.
            return FinishAsync(id, workerId, status ?? "Completed", message, cost);
        }

        private async Task<TranslationJobWriteResult> FinishAsync(Guid id, string workerId, string status, string message, decimal? cost)
        {
            var written = await ExecuteAsync(
                "UPDATE [Ixrovik.Translations] SET Status = @Status, Message = @Message, Timestamp = @Now, TotalCost = COALESCE(@TotalCost, TotalCost) WHERE " + OwnedRow,
                ("@Id", id), ("@WorkerId", workerId), ("@Status", status), ("@Message", message ?? ""), ("@Now", DateTime.UtcNow), ("@TotalCost", cost));
            // Zero written rows means the row was aborted, finished or reclaimed; the caller gets
            // null and the batch counters stay as they were.
            if (written != 1)
            {
                return null;
            }

            var row = await GetRowAsync(id);
            // A row without a batch returns only the Job, and no counters are recalculated.
            if (row?.BatchId == null)
            {
                return new TranslationJobWriteResult { Job = row };
            }

            // Counters are recalculated before the batch is read, so the returned Batch already
            // includes this row. The batch's own Status and CompletedAtUtc are left unchanged
            // here.
            await RecalculateBatchCountersAsync(row.BatchId.Value);
            return new TranslationJobWriteResult
            {
                Job = row,
                Batch = await new TranslationBatchManager(_traceLog, _connections).GetBatchAsync(row.BatchId.Value)
            };
        }

        public async Task<bool> UpdateMetadataAsync(Guid id, string workerId, string metadata)
        {
            // False when the worker no longer holds the row; a null metadata value clears the
            // column.
            return await ExecuteAsync(
                "UPDATE [Ixrovik.Translations] SET Metadata = @Metadata WHERE " + OwnedRow,
                ("@Id", id), ("@WorkerId", workerId), ("@Metadata", metadata)) == 1;
        }

        /// <summary>
        /// Aborts a row that is still pending or in progress.
        /// </summary>
        /// <returns>The number of rows aborted.</returns>
        public Task<int> AbortJobAsync(Guid id, string user)
        {
            // No worker check is made, and 0 means the row is missing or already finished. A
            // worker still running the row finds out at its next heartbeat or finish, when
            // OwnedRow no longer matches. Batch counters are not recalculated here.
            return ExecuteAsync(
                "UPDATE [Ixrovik.Translations] SET Status = 'Aborted', Message = @Message, Timestamp = @Now WHERE Id = @Id AND Status IN ('Pending', 'In Progress')",
                ("@Id", id), ("@Message", "Aborted by " + user), ("@Now", DateTime.UtcNow));
        }

        /// <summary>
        /// Aborts a batch's pending and in-progress rows, and the batch.
        /// </summary>
        /// <returns>The number of rows aborted.</returns>
        public async Task<int> AbortBatchAsync(Guid batchId, string user)
        {
            // One timestamp is shared by the rows and the batch.
            var now = DateTime.UtcNow;
            var aborted = await ExecuteAsync(
                "UPDATE [Ixrovik.Translations] SET Status = 'Aborted', Message = @Message, Timestamp = @Now WHERE BatchId = @Id AND Status IN ('Pending', 'In Progress')",
                ("@Id", batchId), ("@Message", "Aborted by " + user), ("@Now", now));
            // A batch that was already completed keeps its status and CompletedAtUtc, even though
            // any of its open rows are aborted above. The return value counts only rows, so it can
            // be 0 while the batch is still marked aborted.
            await ExecuteAsync(
                "UPDATE [Ixrovik.TranslationBatches] SET Status = 'Aborted', CompletedAtUtc = @Now WHERE Id = @Id AND CompletedAtUtc IS NULL",
                ("@Id", batchId), ("@Now", now));
            await RecalculateBatchCountersAsync(batchId);
            _traceLog?.Info<TranslationQueueManager>($"Batch {TranslationGuid.Normalize(batchId)} aborted by {user}: {aborted} row(s)");
            return aborted;
        }

        /// <summary>
        /// Puts a batch's failed rows back in the queue and reopens the batch.
        /// </summary>
        /// <returns>The rows that were queued again; a row no longer in error is left out.</returns>
        public async Task<List<RetryTranslationRowResult>> RetryRowsAsync(Guid batchId, IEnumerable<RetryTranslationRow> rows, string sessionId, string user)
        {
            var results = new List<RetryTranslationRowResult>();
            foreach (var row in rows ?? Enumerable.Empty<RetryTranslationRow>())
            {
                // Only rows of this batch that are in Error go back to Pending. The worker fields
                // are cleared so any worker can claim them; AttemptCount is not reset, and a null
                // Metadata clears the column.
                var queued = await ExecuteAsync(
                    "UPDATE [Ixrovik.Translations] SET Status = 'Pending', Message = '', Metadata = @Metadata, WorkerInstanceId = NULL, " +
                    "ClaimedAtUtc = NULL, LastHeartbeatUtc = NULL, Timestamp = @Now WHERE Id = @Id AND BatchId = @BatchId AND Status = 'Error'",
                    ("@Id", row.SourceTranslationId), ("@BatchId", batchId), ("@Metadata", row.Metadata), ("@Now", DateTime.UtcNow));
                // Rows that were not in Error, or that belong to another batch, are left out of
                // the results.
                if (queued == 1)
                {
                    results.Add(new RetryTranslationRowResult { SourceTranslationId = row.SourceTranslationId, Row = await GetRowAsync(row.SourceTranslationId) });
                }
            }

            // The batch is reopened only when at least one row was queued again. Clearing
            // CompletedAtUtc lets ClaimAvailableRowsAsync pick up its rows again, and the session
            // id changes only when one is given.
            if (results.Count > 0)
            {
                await ExecuteAsync(
                    "UPDATE [Ixrovik.TranslationBatches] SET Status = 'In Progress', CompletedAtUtc = NULL, InitiatorSessionId = COALESCE(@SessionId, InitiatorSessionId) WHERE Id = @Id",
                    ("@Id", batchId), ("@SessionId", sessionId));
                // ErrorJobs drops by the number of rows queued again; for example, two of three
                // given rows in Error lower it by 2.
                await RecalculateBatchCountersAsync(batchId);
                _traceLog?.Info<TranslationQueueManager>($"{user} queued {results.Count} failed row(s) of batch {TranslationGuid.Normalize(batchId)} again");
            }

            return results;
        }
    }
}
