/*
 * Reads and writes the [Ixrovik.TranslationBatches] table with plain SqlCommands. Every call opens
 * a fresh connection from the injected factory and disposes it before returning. Batches are
 * inserted with defaults for status and dates, listed through a filtered and paged query, and have
 * counters adjusted by deltas. A batch ends at most once, because the ending update requires
 * CompletedAtUtc to be null. Every read maps rows through ReadBatch, which expects the names
 * listed in BatchColumns.
 */
using Ixrovik.DependencyInjection;
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Manages translation batch records: creating, reading, listing and completing batches.
    /// </summary>
    public class TranslationBatchManager
    {
        /// <summary>
        /// One column list shared by the insert, the single-row select and ListBatchesAsync, which
        /// prefixes each name with b. A column added here also needs a parameter in
        /// CreateBatchAsync and a read in ReadBatch.
        /// </summary>
        internal const string BatchColumns =
            "Id, Status, Provider, ExpectedJobs, CompletedJobs, ErrorJobs, CreatedAtUtc, StartedAtUtc, CompletedAtUtc, " +
            "InitiatedByUser, InitiatorSessionId, ItemCollectionId, LanguageMappingsJson, Metadata, TotalCost";

        private readonly ITraceLog _traceLog;
        private readonly Func<SqlConnection> _connections;

        /// <summary>
        /// Takes the trace log from the global locator. It is null when no provider is set, and
        /// every log call here tolerates that through ?.
        /// </summary>
        public TranslationBatchManager()
            : this(ServiceLocator.ServiceProvider?.GetService(typeof(ITraceLog)) as ITraceLog)
        {
        }

        /// <summary>
        /// The lambda resolves the connection string on each call, not once at construction.
        /// </summary>
        public TranslationBatchManager(ITraceLog traceLog)
            : this(traceLog, () => new SqlConnection(IxrovikConnectionStringResolver.GetConnectionString()))
        {
        }

        /// <summary>
        /// The connection factory is required; internal callers can supply their own connections.
        /// </summary>
        internal TranslationBatchManager(ITraceLog traceLog, Func<SqlConnection> connections)
        {
            _traceLog = traceLog;
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Inserts a new batch record.
        /// </summary>
        public async Task CreateBatchAsync(TranslationBatch batch)
        {
            if (batch == null)
            {
                throw new ArgumentNullException(nameof(batch));
            }

            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);

                var command = new SqlCommand(
                    "INSERT INTO [Ixrovik.TranslationBatches] (" + BatchColumns + ") VALUES " +
                    "(@Id, @Status, @Provider, @ExpectedJobs, @CompletedJobs, @ErrorJobs, @CreatedAtUtc, @StartedAtUtc, @CompletedAtUtc, " +
                    "@InitiatedByUser, @InitiatorSessionId, @ItemCollectionId, @LanguageMappingsJson, @Metadata, @TotalCost)",
                    connection);
                command.Parameters.AddWithValue("@Id", batch.Id);
                // A batch without a status is stored as In Progress.
                command.Parameters.AddWithValue("@Status", batch.Status ?? "In Progress");
                command.Parameters.AddWithValue("@Provider", (object)batch.Provider ?? DBNull.Value);
                command.Parameters.AddWithValue("@ExpectedJobs", batch.ExpectedJobs);
                command.Parameters.AddWithValue("@CompletedJobs", batch.CompletedJobs);
                command.Parameters.AddWithValue("@ErrorJobs", batch.ErrorJobs);
                // A default (unset) creation time is replaced by the current UTC time.
                command.Parameters.AddWithValue("@CreatedAtUtc", batch.CreatedAtUtc == default ? DateTime.UtcNow : batch.CreatedAtUtc);
                command.Parameters.AddWithValue("@StartedAtUtc", (object)batch.StartedAtUtc ?? DBNull.Value);
                // A batch inserted already Completed, Error or Aborted (case ignored) without its
                // own completion time gets the current time. MarkBatchCompletedAsync, which only
                // updates rows whose CompletedAtUtc is null, then leaves it alone.
                command.Parameters.AddWithValue("@CompletedAtUtc", (object)batch.CompletedAtUtc ?? (IsFinished(batch.Status) ? DateTime.UtcNow : (object)DBNull.Value));
                command.Parameters.AddWithValue("@InitiatedByUser", (object)batch.InitiatedByUser ?? DBNull.Value);
                command.Parameters.AddWithValue("@InitiatorSessionId", (object)batch.InitiatorSessionId ?? DBNull.Value);
                command.Parameters.AddWithValue("@ItemCollectionId", (object)batch.ItemCollectionId ?? DBNull.Value);
                command.Parameters.AddWithValue("@LanguageMappingsJson", (object)batch.LanguageMappingsJson ?? DBNull.Value);
                command.Parameters.AddWithValue("@Metadata", (object)batch.Metadata ?? DBNull.Value);
                command.Parameters.AddWithValue("@TotalCost", (object)batch.TotalCost ?? DBNull.Value);

                await command.ExecuteNonQueryAsync();
                _traceLog?.Info<TranslationBatchManager>($"Created translation batch {TranslationGuid.Normalize(batch.Id)} ({batch.Status}, {batch.ExpectedJobs} expected jobs)");
            }
        }

        /// <summary>
        /// Retrieves a batch by its id, or null when there is none.
        /// </summary>
        public async Task<TranslationBatch> GetBatchAsync(Guid batchId)
        {
            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);

                var command = new SqlCommand("SELECT " + BatchColumns + " FROM [Ixrovik.TranslationBatches] WHERE Id = @Id", connection);
                command.Parameters.AddWithValue("@Id", batchId);

                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Only the first row is read, and a missing row gives null.
                    return await reader.ReadAsync() ? ReadBatch(reader) : null;
                }
            }
        }

        /// <summary>
        /// Lists batches newest first. Every filter is optional; <paramref name="itemIds"/> keeps the batches
        /// that translate one of the items, in <paramref name="store"/> when one is given.
        /// </summary>
        public async Task<List<TranslationBatch>> ListBatchesAsync(
            int take = 100,
            int skip = 0,
            DateTime? fromUtc = null,
            string status = null,
            string user = null,
            string provider = null,
            string targetLanguage = null,
            List<Guid> itemIds = null,
            string store = null)
        {
            var batches = new List<TranslationBatch>();

            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);

                var command = new SqlCommand { Connection = connection };
                // Each supplied filter adds one condition with its parameters, and the conditions
                // are joined with AND. A null filter adds nothing, but an empty string is matched
                // literally.
                var filters = new List<string>();
                if (fromUtc.HasValue)
                {
                    filters.Add("b.CreatedAtUtc >= @FromUtc");
                    command.Parameters.AddWithValue("@FromUtc", fromUtc.Value);
                }

                if (status != null)
                {
                    filters.Add("b.Status = @Status");
                    command.Parameters.AddWithValue("@Status", status);
                }

                if (user != null)
                {
                    filters.Add("b.InitiatedByUser = @User");
                    command.Parameters.AddWithValue("@User", user);
                }

                if (provider != null)
                {
                    filters.Add("b.Provider = @Provider");
                    command.Parameters.AddWithValue("@Provider", provider);
                }

                if (targetLanguage != null)
                {
                    // A batch matches the language either through one of its translation rows or,
                    // while it is still queued without rows, through its stored mappings JSON. The
                    // LIKE pattern needs the exact text with no spaces; for fr it is
                    // %"targetLanguage":"fr"%.
                    filters.Add("(EXISTS (SELECT 1 FROM [Ixrovik.Translations] t WHERE t.BatchId = b.Id AND t.TargetLanguage = @TargetLanguage)" +
                                " OR b.LanguageMappingsJson LIKE @TargetLanguagePattern)");
                    command.Parameters.AddWithValue("@TargetLanguage", targetLanguage);
                    command.Parameters.AddWithValue("@TargetLanguagePattern", "%\"targetLanguage\":\"" + targetLanguage + "\"%");
                }

                if (itemIds != null)
                {
                    // One parameter per id, named @Item0, @Item1 and so on in list order, so the
                    // IN list stays parameterised.
                    var names = itemIds.Select((id, index) => "@Item" + index).ToList();
                    for (var i = 0; i < itemIds.Count; i++)
                    {
                        command.Parameters.AddWithValue(names[i], itemIds[i]);
                    }

                    // An empty id list gives IN (NULL), which matches no row, so itemIds = []
                    // returns no batches rather than all of them.
                    var inItems = names.Count == 0 ? "IN (NULL)" : "IN (" + string.Join(", ", names) + ")";
                    // The store condition goes into both subqueries, on the translation rows and
                    // on the seed items of the batch's collection. Its parameter is added only
                    // when the condition is used.
                    var inStore = string.IsNullOrWhiteSpace(store) ? "" : " AND t.Store = @Store";
                    filters.Add("(EXISTS (SELECT 1 FROM [Ixrovik.Translations] t WHERE t.BatchId = b.Id AND t.ItemId " + inItems + inStore + ")" +
                                " OR EXISTS (SELECT 1 FROM [Ixrovik.TranslationSeedItems] t WHERE t.CollectionId = b.ItemCollectionId AND t.ItemId " + inItems + inStore + "))");
                    if (inStore.Length > 0)
                    {
                        command.Parameters.AddWithValue("@Store", store);
                    }
                }

                // Each name in BatchColumns is trimmed and prefixed, so " CompletedJobs" becomes
                // b.CompletedJobs. Rows are sorted newest first before skip and take apply.
                command.CommandText = "SELECT " + string.Join(", ", BatchColumns.Split(',').Select(column => "b." + column.Trim())) +
                                      " FROM [Ixrovik.TranslationBatches] b" +
                                      (filters.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filters)) +
                                      " ORDER BY b.CreatedAtUtc DESC OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";
                // Negative skip or take values become 0.
                command.Parameters.AddWithValue("@Skip", Math.Max(0, skip));
                command.Parameters.AddWithValue("@Take", Math.Max(0, take));

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        batches.Add(ReadBatch(reader));
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Marks a batch Completed, or Error, unless it has already ended.
        /// </summary>
        /// <returns>True when this call ended the batch.</returns>
        public async Task<bool> MarkBatchCompletedAsync(Guid batchId, bool markAsError = false)
        {
            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);

                var command = new SqlCommand(
                    "UPDATE [Ixrovik.TranslationBatches] SET Status = @Status, CompletedAtUtc = @Now WHERE Id = @Id AND CompletedAtUtc IS NULL",
                    connection);
                command.Parameters.AddWithValue("@Id", batchId);
                command.Parameters.AddWithValue("@Status", markAsError ? "Error" : "Completed");
                command.Parameters.AddWithValue("@Now", DateTime.UtcNow);

                return await command.ExecuteNonQueryAsync() == 1;
            }
        }

        /// <summary>
        /// Adds to a batch's completed and error counters.
        /// </summary>
        public async Task UpdateBatchCountersAsync(Guid batchId, int completedDelta, int errorDelta)
        {
            using (var connection = _connections())
            {
                await TranslationSql.OpenAsync(connection);

                // The additions happen inside one UPDATE, so concurrent callers do not lose
                // increments, and negative deltas subtract. An unknown id changes nothing and
                // raises no error.
                var command = new SqlCommand(
                    "UPDATE [Ixrovik.TranslationBatches] SET CompletedJobs = CompletedJobs + @CompletedDelta, ErrorJobs = ErrorJobs + @ErrorDelta WHERE Id = @Id",
                    connection);
                command.Parameters.AddWithValue("@Id", batchId);
                command.Parameters.AddWithValue("@CompletedDelta", completedDelta);
                command.Parameters.AddWithValue("@ErrorDelta", errorDelta);

                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The statuses that CreateBatchAsync treats as already ended, compared ignoring case.
        /// </summary>
        private static bool IsFinished(string status)
        {
            return string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Aborted", StringComparison.OrdinalIgnoreCase);
        }

        internal static TranslationBatch ReadBatch(IDataRecord reader)
        {
            // Columns are read by name, so their order in the reader does not matter. NULL columns
            // give null for the nullable properties, and stored dates are marked UTC because they
            // come back without a kind.
            return new TranslationBatch
            {
                Id = (Guid)reader["Id"],
                Status = reader["Status"].ToString(),
                Provider = reader["Provider"] as string,
                ExpectedJobs = Convert.ToInt32(reader["ExpectedJobs"]),
                CompletedJobs = Convert.ToInt32(reader["CompletedJobs"]),
                ErrorJobs = Convert.ToInt32(reader["ErrorJobs"]),
                CreatedAtUtc = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("CreatedAtUtc")), DateTimeKind.Utc),
                StartedAtUtc = reader["StartedAtUtc"] == DBNull.Value ? (DateTime?)null : DateTime.SpecifyKind((DateTime)reader["StartedAtUtc"], DateTimeKind.Utc),
                CompletedAtUtc = reader["CompletedAtUtc"] == DBNull.Value ? (DateTime?)null : DateTime.SpecifyKind((DateTime)reader["CompletedAtUtc"], DateTimeKind.Utc),
                InitiatedByUser = reader["InitiatedByUser"] as string,
                InitiatorSessionId = reader["InitiatorSessionId"] as string,
                ItemCollectionId = reader["ItemCollectionId"] == DBNull.Value ? (Guid?)null : (Guid)reader["ItemCollectionId"],
                LanguageMappingsJson = reader["LanguageMappingsJson"] as string,
                Metadata = reader["Metadata"] as string,
                TotalCost = reader["TotalCost"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(reader["TotalCost"])
            };
        }
    }
}
