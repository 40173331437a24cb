/*
 * Exposes an agent tool that takes a batchId, loads the batch record and its per-item translation
 * records, and returns a one-line progress message plus a JSON snapshot. The arguments are parsed
 * and checked as a GUID before any lookup, and the batch must exist before its translations are
 * listed. Aborted jobs are counted from the item records, while the completed and error counts
 * come from the batch itself. Together these drive the finished or in-progress wording and the
 * IsComplete flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Operations;

namespace Ixrovik.Localization.Translation
{
  /// <summary>
  /// Point-in-time read of a batch's aggregate state (<see cref="TranslationBatch"/>: expected/completed/
  /// error counters). The batch carries only COUNTERS, not item lists — per-item status comes from
  /// <see cref="TranslationManager.ListBatchTranslations"/>, summarised here.
  /// </summary>
  public class GetBatchStatusFunction : BaseAgentFunction
  {
    private readonly TranslationBatchManager _translationBatchManager;
    private readonly TranslationManager _translationManager;

    public GetBatchStatusFunction(TranslationBatchManager translationBatchManager, TranslationManager translationManager, ITraceLog traceLog)
      : base(traceLog)
    {
      _translationBatchManager = translationBatchManager;
      _translationManager = translationManager;
    }

    public override string FunctionName => "get-batch-status";

    public override string Description =>
      "Gets the current status and per-item results of a batch translation via batchId: batch-level progress (expected/completed/error/aborted jobs), whether the batch is complete, and the status of each individual translation. One-off check only - do not call it repeatedly to wait for completion. batch-translate subscribes the calling agent to the completion trigger by default (subscribeToCompletionTrigger), so the agent is woken when the batch finishes; an identical call repeated on consecutive turns is refused.";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Declares an object schema with a single property, batchId, which is a required string.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      return Task.FromResult(new GptFunctionParameters
      {
        type = "object",
        properties = new Dictionary<string, GptFunctionParameter>
        {
          {
            "batchId",
            new GptFunctionParameter
            {
              type = "string",
              description = "The batchId returned from batch-translate."
            }
          }
        },
        required = new List<string> { "batchId" }
      });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
      // Arguments that are still streaming in are not acted on, so null is returned until the call
      // is complete.
      if (!isComplete)
      {
        return null;
      }

      // A null parse result is reported back as an error result instead of being thrown.
      var parsed = ParseFunctionArgs<GetTranslationStatusArgs>(args);
      if (parsed is null)
      {
        return new ToolCallResult { Error = "Invalid arguments" };
      }

      // The raw string is echoed back in the not-found message, while the parsed GUID is used for
      // every lookup.
      if (!TranslationGuid.TryParse(parsed.BatchId, out var batchId))
      {
        return new ToolCallResult { Error = "batchId must be a GUID" };
      }

      try
      {
        var batch = await _translationBatchManager.GetBatchAsync(batchId);
        // A missing batch stops here, so item records are never listed for an unknown id.
        if (batch == null)
        {
          return new ToolCallResult
          {
            Error = $"Batch not found: {parsed.BatchId}"
          };
        }

        var records = await _translationManager.ListBatchTranslations(batchId);

        // Item ids are written as hyphenated lower-case GUIDs. Timestamps are relabelled as UTC by
        // SpecifyKind without shifting the clock value.
        var items = records.Select(t => new TranslationItemStatus
        {
          ItemId = t.ItemId.ToString("D").ToLowerInvariant(),
          TargetLanguage = t.TargetLanguage,
          SourceLanguage = t.SourceLanguage,
          Status = t.Status,
          Message = t.Message,
          TimestampUtc = DateTime.SpecifyKind(t.Timestamp, DateTimeKind.Utc)
        }).ToList();

        // Aborted jobs come from the item statuses, compared case-sensitively against "Aborted",
        // while the completed and error counts come from the batch.
        var abortedJobs = items.Count(t => t.Status == "Aborted");
        // A batch counts as ended on any of the three terminal statuses or, whatever its status,
        // once CompletedAtUtc holds a value.
        var batchEnded = batch.Status == "Completed"
          || batch.Status == "Error"
          || batch.Status == "Aborted"
          || batch.CompletedAtUtc.HasValue;

        var result = new BatchStatusResult
        {
          Id = batch.Id,
          Status = batch.Status,
          Provider = batch.Provider,
          ExpectedJobs = batch.ExpectedJobs,
          CompletedJobs = batch.CompletedJobs,
          ErrorJobs = batch.ErrorJobs,
          AbortedJobs = abortedJobs,
          CreatedAtUtc = batch.CreatedAtUtc,
          StartedAtUtc = batch.StartedAtUtc,
          CompletedAtUtc = batch.CompletedAtUtc,
          IsComplete = batchEnded,
          Translations = items
        };

        // While in progress, the done count sums all three outcomes: 3 completed, 1 error and 1
        // aborted out of 10 expected gives "5/10 jobs done".
        var details = batchEnded
          ? $"Batch {TranslationGuid.Normalize(batch.Id)} finished with status: {batch.Status} ({batch.CompletedJobs} succeeded, {batch.ErrorJobs} errors, {abortedJobs} aborted)"
          : $"Batch {TranslationGuid.Normalize(batch.Id)} in progress: {batch.CompletedJobs + batch.ErrorJobs + abortedJobs}/{batch.ExpectedJobs} jobs done";

        return new ToolCallResult
        {
          Message = details,
          Json = JsonConvert.SerializeObject(result)
        };
      }
      catch (Exception e)
      {
        // A failure in either lookup is logged and returned as an error result carrying the
        // exception message, instead of propagating to the caller.
        TraceLog.Error<GetBatchStatusFunction>("Error fetching batch status", e);
        return new ToolCallResult { Error = $"Failed to get batch status: {e.Message}" };
      }
    }

    /// <summary>
    /// Deserialization target for the tool arguments, read from the JSON key batchId.
    /// </summary>
    public class GetTranslationStatusArgs
    {
      [JsonProperty("batchId")]
      public string BatchId { get; set; }
    }

    /// <summary>
    /// Per-item status of one translation within a batch. Keyed by ItemId (lower-case guid string).
    /// </summary>
    public class TranslationItemStatus
    {
      public string ItemId { get; set; }
      public string TargetLanguage { get; set; }
      public string SourceLanguage { get; set; }
      public string Status { get; set; }
      public string Message { get; set; }
      public DateTime? TimestampUtc { get; set; }
    }

    /// <summary>
    /// Batch counters and timestamps are copied as stored; AbortedJobs is the one count computed
    /// from the items.
    /// </summary>
    public class BatchStatusResult
    {
      public Guid Id { get; set; }
      public string Status { get; set; }
      public string Provider { get; set; }
      public int ExpectedJobs { get; set; }
      public int CompletedJobs { get; set; }
      public int ErrorJobs { get; set; }
      public int AbortedJobs { get; set; }
      public DateTime? CreatedAtUtc { get; set; }
      public DateTime? StartedAtUtc { get; set; }
      public DateTime? CompletedAtUtc { get; set; }

      /// <summary>
      /// True once the batch has reached a terminal state (Status Completed/Error/Aborted, or
      /// CompletedAt is set), so an agent can decide to stop re-checking without parsing the status string.
      /// </summary>
      public bool IsComplete { get; set; }

      public List<TranslationItemStatus> Translations { get; set; }
    }
  }
}
