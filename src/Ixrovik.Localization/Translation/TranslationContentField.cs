using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Localization.Translation;

/// <summary>
///     A flattened view of one field: a root item's field or an inline section's nested child. <see cref="Owner"/> is
///     the item the field is read from (the root item, or the inline section's nested item).
///     <see cref="Definition"/> is nullable and never guessed: without it <see cref="TypeKey"/> is null and
///     <see cref="FieldId"/> comes only from the value itself.
///     <see cref="IsShared"/> reflects the definition's gallery-shared (never per-item) flag.
/// </summary>
public sealed class TranslationContentField
{
    /// <summary>
    /// Public callers cannot set a version, so fields built here always have OwnerVersion 0.
    /// </summary>
    public TranslationContentField(
        ContentRef owner,
        FieldValue value,
        ContentTypeFieldView? definition = null,
        string? ownerName = null,
        string? ownerPath = null) : this(owner, value, definition, ownerName, ownerPath, 0)
    {
    }

    internal TranslationContentField(
        ContentRef owner,
        FieldValue value,
        ContentTypeFieldView? definition,
        string? ownerName,
        string? ownerPath,
        int ownerVersion)
    {
        // Owner and value are required and throw ArgumentNullException when null; definition, name
        // and path may stay null.
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Value = value ?? throw new ArgumentNullException(nameof(value));
        Definition = definition;
        OwnerName = ownerName;
        OwnerPath = ownerPath;
        OwnerVersion = ownerVersion;
    }

    public ContentRef Owner { get; }

    public string? OwnerName { get; }

    public string? OwnerPath { get; }

    public FieldValue Value { get; }

    public ContentTypeFieldView? Definition { get; }

    public string Name => Value.Name;

    /// <summary>
    /// The value's own id wins when both carry one; the definition's id is only a fallback, so a
    /// mismatched definition never overrides the stored id.
    /// </summary>
    public Guid? FieldId => Value.FieldId ?? Definition?.FieldId;

    public ContentFieldKind Kind => Value.Kind;

    public string? TypeKey => Definition?.TypeKey;

    /// <summary>True for a gallery-SHARED field according to its definition; false when there is no definition.</summary>
    public bool IsShared => Definition?.IsShared == true;

    public string? CanonicalValue => Value.CanonicalValue;

    /// <summary>True when the field's kind is covered and its value is either not read-only or available in canonical form.</summary>
    public bool IsCanonical => CoveredFieldKinds.Covers(Value.Kind) && (Value.ReadOnlyReason == null || Value.CanonicalValue != null);

    /// <summary>
    /// Zero whenever the public constructor was used.
    /// </summary>
    internal int OwnerVersion { get; }
}
