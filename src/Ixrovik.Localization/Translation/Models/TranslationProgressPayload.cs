/*
 * Reports partial progress for one item and language under a job, session and batch.
 */
namespace Ixrovik.Localization.Translation.Models
{
    using System;

    public class TranslationProgressPayload
    {
        public string JobId { get; set; }

        public Guid? SessionId { get; set; }

        public string ItemId { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// Nullable, so a report can carry only a message and no figure.
        /// </summary>
        public double? Progress { get; set; }

        public string Message { get; set; }

        public string BatchId { get; set; }
    }
}
