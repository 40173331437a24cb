/*
 * Converts GUID text to one canonical form, lowercase hyphenated D format, and treats Guid.Empty
 * or unparsable input as absent (null or false).
 */
using System;

namespace Ixrovik.Localization.Translation
{
    internal static class TranslationGuid
    {
        public static string Normalize(Guid id)
        {
            return id == Guid.Empty ? null : id.ToString("D").ToLowerInvariant();
        }

        public static string Normalize(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out Guid guid))
                return null;
            return Normalize(guid);
        }

        /// <summary>
        /// Guid.Empty counts as a failed parse, so ParseRequired rejects an all-zero id as well as
        /// malformed text.
        /// </summary>
        public static bool TryParse(string id, out Guid guid)
        {
            return Guid.TryParse(id, out guid) && guid != Guid.Empty;
        }

        public static Guid ParseRequired(string id, string parameterName)
        {
            if (TryParse(id, out Guid guid))
                return guid;
            throw new ArgumentException("A non-empty GUID is required.", parameterName);
        }
    }
}
