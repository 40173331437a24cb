/*
 * Provides two pluggable translation hooks. The first is a field handler that accepts text fields
 * by type key and turns each into a TranslationField carrying its canonical value as both the text
 * to translate and the source. It returns the translated value, passing rich text through markup
 * reconciliation first. The second is a filter that drops shared fields while the settings ask for
 * it.
 */
using System;
using System.Threading.Tasks;

namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// Translates the text fields of an item: single-line, multi-line and rich text. A rich-text
    /// translation is reconciled with the markup of its source before it is stored.
    /// </summary>
    public class StandardFieldHandler : ITranslationFieldHandler
    {
        internal const string SingleLineText = "Single-Line Text";
        internal const string MultiLineText = "Multi-Line Text";
        internal const string RichText = "Rich Text";

        public int Priority => 0;

        public bool CanHandle(TranslationContentField field)
        {
            // Type keys are compared ignoring case, so "rich text" also matches, and a null field
            // gives false.
            return field != null
                && (IsType(field, SingleLineText) || IsType(field, MultiLineText) || IsType(field, RichText));
        }

        public TranslationField CreateTranslationField(TranslationContentField field)
        {
            // A field without an id gives null instead of a translation field.
            if (field?.FieldId == null)
            {
                return null;
            }

            return new TranslationField
            {
                FieldId = field.FieldId.Value.ToString("D"),
                FieldName = field.Name,
                FieldValue = field.CanonicalValue,
                ItemId = field.Owner.ItemId.ToString("D"),
                ItemPath = field.OwnerPath,
                SourceValue = field.CanonicalValue
            };
        }

        public Task<string> GetTargetFieldValue(TranslatedField translatedField, TranslationContentField target)
        {
            if (translatedField == null)
            {
                throw new ArgumentNullException(nameof(translatedField));
            }

            // Only rich-text targets are reconciled. A null target is treated as plain text,
            // because IsType gives false for it.
            return Task.FromResult(IsType(target, RichText)
                ? TranslatedValueChecks.ReconcileRichText(translatedField, target.Name)
                : translatedField.FieldValue);
        }

        private static bool IsType(TranslationContentField field, string typeKey)
        {
            return string.Equals(field?.TypeKey, typeKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Leaves shared fields out of a translation while the translation settings say so.
    /// </summary>
    public class SharedFieldTranslationFilter : ITranslationFieldFilter
    {
        private readonly TranslationSettings _translationSettings;

        public SharedFieldTranslationFilter(TranslationSettings translationSettings)
        {
            _translationSettings = translationSettings;
        }

        public bool ShouldSkipField(TranslationContentField field)
        {
            // The settings are read only for shared fields, and a null field is never skipped.
            return field != null && field.IsShared && _translationSettings.GetSkipSharedFieldsDuringTranslation();
        }
    }
}
