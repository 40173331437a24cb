using System;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// A batch of translation jobs: its counters, its provider and who started it. A queued batch
    /// also keeps its seed items (<see cref="ItemCollectionId"/>) and language mappings until the
    /// queue worker turns them into rows.
    /// </summary>
    public class TranslationBatch
    {
        public Guid Id { get; set; }
        public string Status { get; set; }
        public string Provider { get; set; }
        public int ExpectedJobs { get; set; }
        public int CompletedJobs { get; set; }
        public int ErrorJobs { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public string InitiatedByUser { get; set; }
        public string InitiatorSessionId { get; set; }
        public Guid? ItemCollectionId { get; set; }
        public string LanguageMappingsJson { get; set; }
        public string Metadata { get; set; }
        public decimal? TotalCost { get; set; }
    }
}
