/*
 * Holds one status update for an item in one language within a batch, with an optional time,
 * progress and message.
 */
namespace Ixrovik.Localization.Translation.Models
{
    using System;

    public class BatchTranslationUpdatePayload
    {
        public Guid ItemId { get; set; }

        public string Language { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Nullable, so an update can leave the time unset.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        public string BatchId { get; set; }

        public double? Progress { get; set; }

        public string Message { get; set; }
    }
}
