using Ixrovik.Markup;
using System;
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation;

/// <summary>
///     The checks placed on translated values before they are stored: what may be
///     reconciled about a rich-text field's markup, and what must not survive in one at
///     all, with the refusal reported in the item's own terms.
/// </summary>
public static class TranslatedValueChecks
{
    /// <summary>
    ///     Reconciles a rich-text field's markup to the source's vocabulary, records what
    ///     was removed on the field, and returns the corrected value.
    /// </summary>
    public static string? ReconcileRichText(TranslatedField field, string fieldName)
    {
        if (field is null) throw new ArgumentNullException(nameof(field));

        IReadOnlyList<string> removed;
        string corrected;
        try
        {
            corrected = TranslatedMarkup.Reconcile(field.FieldValue, field.SourceValue, out removed);
        }
        catch (InvalidOperationException ex)
        {
            // The message from Reconcile is a clause that continues the refusal's sentence.
            throw Refused(fieldName, ex.Message);
        }

        // Nothing is recorded when the value came through unchanged.
        field.MarkupAdjustment = removed.Count == 0 ? null : "removed " + string.Join(", ", removed);
        return corrected;
    }

    /// <summary>
    ///     Refuses a value that would make the page execute what the translator wrote,
    ///     naming the shape found.
    /// </summary>
    public static void RefuseExecutable(string? value, string fieldName)
    {
        var found = ExecutableMarkup.Find(value);
        // Find returns null when no such content is present.
        if (found is not null)
            throw Refused(fieldName, "it contains executable content (" + found + ")");
    }

    /// <summary>
    ///     The refusal a caller surfaces, naming the field and the reason: the translation
    ///     of an item is written as a whole, never a few fields of one item.
    /// </summary>
    public static InvalidOperationException Refused(string fieldName, string why)
        => new InvalidOperationException("The translation of the field '" + (fieldName ?? "(unnamed)") +
            "' was refused: " + why + ". None of this item's translated fields was written.");
}
