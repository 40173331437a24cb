/*
 * Decides whether a field value gets copied. Shared fields, empty values, empty names and names
 * starting with two underscores are rejected, as are two listed type keys.
 */
using System;

namespace Ixrovik.Localization.Translation;

public static class UntranslatableFieldCopyPolicy
{
    public static bool ShouldCopy(string? fieldName, string? fieldTypeKey, bool shared, string? sourceValue)
    {
        if (shared || string.IsNullOrEmpty(sourceValue))
        {
            return false;
        }

        if (string.IsNullOrEmpty(fieldName) || fieldName.StartsWith("__", StringComparison.Ordinal))
        {
            return false;
        }

        // The key is trimmed and compared case-insensitively, so " Embedded Items " is rejected. A
        // null key becomes empty and passes.
        string type = (fieldTypeKey ?? string.Empty).Trim();
        return !type.Equals("embedded items", StringComparison.OrdinalIgnoreCase) &&
               !type.Equals("content parts", StringComparison.OrdinalIgnoreCase);
    }
}
