/*
 * Describes a failed translation of an item into a language, tied to a job, an optional session
 * and a batch.
 */
namespace Ixrovik.Localization.Translation.Models
{
    using System;

    public class TranslationErrorSessionPayload
    {
        public string JobId { get; set; }

        /// <summary>
        /// Nullable, so an error report may carry no session.
        /// </summary>
        public Guid? SessionId { get; set; }

        public string ItemId { get; set; }

        public string Language { get; set; }

        public string Status { get; set; }

        public string Error { get; set; }

        public string Message { get; set; }

        public string BatchId { get; set; }
    }
}
