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
    /// Manages translation records: retrieving reports, inserting, and querying translations.
    /// Supports optional BatchId tracking for grouped translations.
    /// </summary>
    public class TranslationManager
    {
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Each call opens and disposes its own connection, so no connection is shared between
        /// methods.
        /// </summary>
        private readonly Func<SqlConnection> _connections;

        /// <summary>
        /// Initializes a new instance of the <see cref="TranslationManager"/> class.
        /// </summary>
        /// <param name="traceLog">The trace log used for diagnostics.</param>
        public TranslationManager(ITraceLog traceLog)
            : this(traceLog, () => new SqlConnection(GetConnectionString()))
        {
        }

        /// <summary>
        /// The connection factory can be replaced here. Null is rejected at construction, not at
        /// first use.
        /// </summary>
        internal TranslationManager(ITraceLog traceLog, Func<SqlConnection> connections)
        {
            _traceLog = traceLog;
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Retrieves recent translations ordered by timestamp descending.
        /// </summary>
        /// <param name="sessionId">Only records of batches initiated from this edit session; null for all.</param>
        /// <param name="status">Only records with this status; null for all.</param>
        /// <param name="take">Number of records to take (default 100).</param>
        /// <param name="skip">Number of records to skip (default 0).</param>
        /// <returns>List of recent translations ordered by newest first.</returns>
        public async Task<List<TranslationRecord>> ListRecentTranslations(
            Guid? sessionId = null,
            string status = null,
            int take = 100,
            int skip = 0)
        {
            var translations = new List<TranslationRecord>();

            using (var connection = GetSqlConnection())
            {
                TranslationSql.Open(connection);

                // Each "@X IS NULL OR" clause lets one statement serve filtered and unfiltered
                // calls. When a session is given, records with no BatchId never match.
                // OFFSET/FETCH relies on the ORDER BY.
                var query = new SqlCommand(
                    "SELECT Id, SequenceId, Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, WorkerInstanceId, ClaimedAtUtc, LastHeartbeatUtc, AttemptCount, TotalCost, CAST(Version AS bigint) AS Version " +
                    "FROM [Ixrovik.Translations] WHERE (@Status IS NULL OR Status = @Status) " +
                    "AND (@SessionId IS NULL OR BatchId IN (SELECT Id FROM [Ixrovik.TranslationBatches] WHERE InitiatorSessionId = @SessionId)) " +
                    "ORDER BY Timestamp DESC OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY",
                    connection);

                // SQL Server rejects a negative skip and a take below 1, so those values fail at
                // execution.
                query.Parameters.AddWithValue("@Take", take);
                query.Parameters.AddWithValue("@Skip", skip);
                query.Parameters.AddWithValue("@Status", (object)status ?? DBNull.Value);
                query.Parameters.AddWithValue("@SessionId", (object)sessionId?.ToString() ?? DBNull.Value);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        translations.Add(ReadTranslationRecord(reader));
                    }
                }
            }

            return translations;
        }

        private SqlConnection GetSqlConnection()
        {
            return _connections();
        }

        private static string GetConnectionString()
        {
            return IxrovikConnectionStringResolver.GetConnectionString();
        }

        /// <summary>
        /// Logs or updates a translation record in the Ixrovik database.
        /// If translationId is provided, updates the existing row; otherwise, inserts a new row.
        /// </summary>
        /// <param name="store">The database owning the item.</param>
        /// <param name="itemId">The item ID.</param>
        /// <param name="targetLanguage">Language code (e.g. "en", "fr").</param>
        /// <param name="sourceLanguage">Source language code.</param>
        /// <param name="status">Status string (e.g. "Pending", "Success", "Failed").</param>
        /// <param name="hash">The hash string (optional, defaults to null).</param>
        /// <param name="message">Message string (optional).</param>
        /// <param name="batchId">Optional batch ID for grouped translations.</param>
        /// <param name="metadata">JSON metadata string (e.g., {"Model":"name"}).</param>
        /// <param name="translationId">Existing record Id to update, or null to insert a new record.</param>
        /// <returns>Id of the inserted or updated row.</returns>
        public async Task<Guid> LogTranslation(
            string store,
            Guid itemId,
            string targetLanguage,
            string sourceLanguage,
            string status,
            string hash,
            string message = null,
            Guid? batchId = null,
            string metadata = null,
            Guid? translationId = null,
            decimal? totalCost = null)
        {
            TranslationSeedItem.Validate(store, itemId);

            _traceLog.Info<TranslationManager>($"LogTranslation called: ItemId={itemId}, TargetLanguage={targetLanguage}, Status={status}, BatchId={TranslationGuid.Normalize(batchId ?? Guid.Empty) ?? "NULL"}, TranslationId={TranslationGuid.Normalize(translationId ?? Guid.Empty) ?? "NULL"}");

            using (var connection = GetSqlConnection())
            {
                TranslationSql.Open(connection);

                if (translationId.HasValue)
                {
                    // Only status, timestamp, message, hash, metadata and cost change on update.
                    // The language and batch arguments are ignored here. A null totalCost keeps
                    // the stored cost.
                    const string sql = @"
                        UPDATE [Ixrovik.Translations]
                        SET Status = @Status, Timestamp = @Timestamp, Message = @Message, Hash = @Hash, Metadata = @Metadata, TotalCost = COALESCE(@TotalCost, TotalCost)
                        WHERE Id = @Id AND Store = @Store AND ItemId = @ItemId";

                    var updateCommand = new SqlCommand(sql, connection);
                    // Store and ItemId are part of the WHERE clause, so an Id that belongs to
                    // another item updates nothing.
                    updateCommand.Parameters.AddWithValue("@Id", translationId.Value);
                    updateCommand.Parameters.AddWithValue("@Store", store);
                    updateCommand.Parameters.AddWithValue("@ItemId", itemId);
                    updateCommand.Parameters.AddWithValue("@Status", status);
                    updateCommand.Parameters.AddWithValue("@Timestamp", DateTime.UtcNow);
                    // A null message or hash is stored as an empty string, while null metadata
                    // stays NULL. A null hash is therefore read back as "", not null.
                    updateCommand.Parameters.AddWithValue("@Message", message ?? "");
                    updateCommand.Parameters.AddWithValue("@Hash", hash ?? "");
                    updateCommand.Parameters.AddWithValue("@Metadata", metadata ?? (object)DBNull.Value);
                    updateCommand.Parameters.AddWithValue("@TotalCost", (object)totalCost ?? DBNull.Value);

                    _traceLog.Info<TranslationManager>($"Updating existing translation record Id={translationId.Value}");
                    var rows = await updateCommand.ExecuteNonQueryAsync();
                    // Zero matched rows throws instead of returning the Id as if the update had
                    // happened.
                    if (rows != 1)
                    {
                        throw new InvalidOperationException("Translation record does not match the supplied store and item.");
                    }
                    return translationId.Value;
                }
                else
                {
                    // The database generates Id and returns it through OUTPUT. New rows start with
                    // an AttemptCount of 0.
                    const string sql = @"
                        INSERT INTO [Ixrovik.Translations] 
                            (Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, AttemptCount, TotalCost)
                        OUTPUT INSERTED.Id
                        VALUES (@Store, @ItemId, @TargetLanguage, @SourceLanguage, @Status, @Timestamp, @Hash, @Message, @BatchId, @Metadata, 0, @TotalCost)";

                    var insertCommand = new SqlCommand(sql, connection);
                    insertCommand.Parameters.AddWithValue("@ItemId", itemId);
                    insertCommand.Parameters.AddWithValue("@Store", store);
                    insertCommand.Parameters.AddWithValue("@TargetLanguage", targetLanguage);
                    insertCommand.Parameters.AddWithValue("@SourceLanguage", sourceLanguage);
                    insertCommand.Parameters.AddWithValue("@Status", status);
                    insertCommand.Parameters.AddWithValue("@Timestamp", DateTime.UtcNow);
                    insertCommand.Parameters.AddWithValue("@Message", message ?? "");
                    insertCommand.Parameters.AddWithValue("@Hash", hash ?? "");
                    insertCommand.Parameters.AddWithValue("@BatchId", (object)batchId ?? DBNull.Value);
                    insertCommand.Parameters.AddWithValue("@Metadata", metadata ?? (object)DBNull.Value);
                    insertCommand.Parameters.AddWithValue("@TotalCost", (object)totalCost ?? DBNull.Value);

                    _traceLog.Info<TranslationManager>($"Inserting new translation record for ItemId={itemId}, TargetLanguage={targetLanguage}, BatchId={TranslationGuid.Normalize(batchId ?? Guid.Empty) ?? "NULL"}");

                    var newId = (Guid)await insertCommand.ExecuteScalarAsync();
                    _traceLog.Info<TranslationManager>($"New translation record created with Id={newId}");
                    return newId;
                }
            }
        }

        /// <summary>
        /// Lists all translations matching the given store and item ID.
        /// </summary>
        /// <param name="store">The database owning the item.</param>
        /// <param name="itemId">The item ID.</param>
        /// <returns>List of Translation Records or empty list if none found</returns>
        public async Task<List<TranslationRecord>> ListTranslations(string store, string itemId)
        {
            // An itemId that is not a GUID carries on as Guid.Empty, both for validation and for
            // the query below.
            TranslationSeedItem.Validate(store, Guid.TryParse(itemId, out var itemGuid) ? itemGuid : Guid.Empty);

            var translations = new List<TranslationRecord>();

            using (var connection = GetSqlConnection())
            {
                TranslationSql.Open(connection);

                var query = new SqlCommand(
                    "SELECT Id, SequenceId, Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, WorkerInstanceId, ClaimedAtUtc, LastHeartbeatUtc, AttemptCount, TotalCost, CAST(Version AS bigint) AS Version " +
                    "FROM [Ixrovik.Translations] WHERE Store = @Store AND ItemId = @ItemId",
                    connection);

                query.Parameters.AddWithValue("@ItemId", itemGuid);
                query.Parameters.AddWithValue("@Store", store);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        translations.Add(ReadTranslationRecord(reader));
                    }
                }
            }

            return translations;
        }

        /// <summary>
        /// Lists all translations in a specific batch.
        /// </summary>
        /// <param name="batchId">The batch identifier.</param>
        /// <returns>List of Translation Records in the batch or empty list if none found</returns>
        public async Task<List<TranslationRecord>> ListBatchTranslations(Guid batchId)
        {
            var translations = new List<TranslationRecord>();

            using (var connection = GetSqlConnection())
            {
                TranslationSql.Open(connection);

                var query = new SqlCommand(
                    "SELECT Id, SequenceId, Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, WorkerInstanceId, ClaimedAtUtc, LastHeartbeatUtc, AttemptCount, TotalCost, CAST(Version AS bigint) AS Version " +
                    "FROM [Ixrovik.Translations] WHERE BatchId = @BatchId ORDER BY SequenceId ASC",
                    connection);

                query.Parameters.AddWithValue("@BatchId", batchId);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        translations.Add(ReadTranslationRecord(reader));
                    }
                }
            }

            return translations;
        }

        /// <summary>
        /// Retrieves a single translation by its unique record ID.
        /// </summary>
        /// <param name="id">The unique translation record ID.</param>
        /// <returns>The translation record or null if not found.</returns>
        public async Task<TranslationRecord> GetTranslationById(Guid id)
        {
            using (var connection = GetSqlConnection())
            {
                TranslationSql.Open(connection);

                var query = new SqlCommand(
                    "SELECT Id, SequenceId, Store, ItemId, TargetLanguage, SourceLanguage, Status, Timestamp, Hash, Message, BatchId, Metadata, WorkerInstanceId, ClaimedAtUtc, LastHeartbeatUtc, AttemptCount, TotalCost, CAST(Version AS bigint) AS Version " +
                    "FROM [Ixrovik.Translations] WHERE Id = @Id",
                    connection);

                query.Parameters.AddWithValue("@Id", id);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    // Only the first row is read, since Id identifies a single record.
                    if (await reader.ReadAsync())
                    {
                        return ReadTranslationRecord(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Selects the latest translation record for a given language.
        /// Prefers active records, then most recent timestamp.
        /// Returns a placeholder record with TargetLanguage set if none found.
        /// </summary>
        /// <param name="records">Collection of all translation records for the item.</param>
        /// <param name="language">Target language code.</param>
        /// <returns>Latest effective translation record.</returns>
        public TranslationRecord SelectLatestEffectiveRecord(IEnumerable<TranslationRecord> records, string language)
        {
            if (records == null)
            {
                // Callers always get a record, never null. Only TargetLanguage is set on it.
                return new TranslationRecord { TargetLanguage = language };
            }

            // Language matching here is exact and case-sensitive, unlike the status check.
            var candidates = records.Where(x => x.TargetLanguage == language).ToList();

            if (candidates.Count == 0)
            {
                return new TranslationRecord { TargetLanguage = language };
            }

            // Prefer active status, then most recent timestamp
            return candidates
                .OrderByDescending(x => IsActiveStatus(x.Status))
                .ThenByDescending(x => x.Timestamp)
                .First();
        }

        /// <summary>
        /// Determines if a translation status is active.
        /// Active statuses are Pending and In Progress.
        /// </summary>
        private static bool IsActiveStatus(string status)
        {
            // The comparison ignores case, and "In Progress" must contain the space.
            return string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "In Progress", StringComparison.OrdinalIgnoreCase);
        }

        internal static TranslationRecord ReadTranslationRecord(IDataRecord reader)
        {
            var record = new TranslationRecord
            {
                Id = (Guid)reader["Id"]
            };

            // Columns checked with HasColumn may be absent from a result set. A missing or NULL
            // value becomes 0 or null instead of throwing.
            record.SequenceId = HasColumn(reader, "SequenceId") && reader["SequenceId"] != DBNull.Value
                ? Convert.ToInt64(reader["SequenceId"])
                : 0;

            record.Store = reader["Store"] as string;
            record.ItemId = (Guid)reader["ItemId"];
            // Calling ToString on DBNull yields an empty string, so a NULL language or status
            // reads as "", not null.
            record.TargetLanguage = reader["TargetLanguage"].ToString();
            record.SourceLanguage = reader["SourceLanguage"].ToString();
            record.Status = reader["Status"].ToString();
            // SqlDataReader returns this value with an unspecified DateTimeKind, so callers must
            // mark it as UTC themselves.
            record.Timestamp = reader.GetDateTime(reader.GetOrdinal("Timestamp"));
            record.Hash = reader["Hash"] == DBNull.Value ? null : reader["Hash"].ToString();
            record.Message = reader["Message"] == DBNull.Value ? null : reader["Message"].ToString();
            record.BatchId = reader["BatchId"] != DBNull.Value ? (Guid?)reader["BatchId"] : null;
            record.Metadata = reader["Metadata"] != DBNull.Value ? reader["Metadata"].ToString() : null;
            record.WorkerInstanceId = HasColumn(reader, "WorkerInstanceId") && reader["WorkerInstanceId"] != DBNull.Value
                ? reader["WorkerInstanceId"].ToString()
                : null;
            record.ClaimedAtUtc = HasColumn(reader, "ClaimedAtUtc") && reader["ClaimedAtUtc"] != DBNull.Value
                ? (DateTime?)reader.GetDateTime(reader.GetOrdinal("ClaimedAtUtc"))
                : null;
            record.LastHeartbeatUtc = HasColumn(reader, "LastHeartbeatUtc") && reader["LastHeartbeatUtc"] != DBNull.Value
                ? (DateTime?)reader.GetDateTime(reader.GetOrdinal("LastHeartbeatUtc"))
                : null;
            record.AttemptCount = HasColumn(reader, "AttemptCount") && reader["AttemptCount"] != DBNull.Value
                ? Convert.ToInt32(reader["AttemptCount"])
                : 0;
            record.TotalCost = HasColumn(reader, "TotalCost") && reader["TotalCost"] != DBNull.Value
                ? Convert.ToDecimal(reader["TotalCost"])
                : (decimal?)null;
            // The queries cast Version to bigint, but ReadVersion also accepts the raw rowversion
            // bytes.
            record.Version = HasColumn(reader, "Version") ? ReadVersion(reader["Version"]) : 0;

            return record;
        }

        internal static long ReadVersion(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            if (value is byte[] bytes)
            {
                // Any length other than 8 bytes yields 0 instead of a partial value.
                if (bytes.Length != sizeof(long))
                {
                    return 0;
                }

                long result = 0;
                foreach (var part in bytes)
                {
                    // Bytes are read big-endian. For example, {0,0,0,0,0,0,1,0} gives 256.
                    result = (result << 8) | part;
                }

                return result;
            }

            return Convert.ToInt64(value);
        }

        /// <summary>
        /// This scans every column on each call, matching names without regard to case.
        /// </summary>
        private static bool HasColumn(IDataRecord reader, string name)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
