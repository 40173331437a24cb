/*
 * Tracks, per content item, which fields a translation may write and which coordinate and revision
 * it was read at, then checks every provider callback and field save against that record. The
 * scope runs in one of two modes chosen by SavesUnchecked: revision-checked, where Capture records
 * a revision that SaveAsync sends and then replaces from the write receipt, or unchecked, where
 * CaptureUnchecked records no revision. RunAsync lets one callback run at a time and records the
 * first failure, so later callbacks refuse to run. The interfaces' default members forward to
 * TranslationDescriptorAdapter, and their obsolete descriptor-typed overloads throw the exception
 * that adapter builds.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Localization.Translation;

public sealed class ClassicTranslationWriteScope
{
    /// <summary>
    /// Compared case-insensitively by RequireActor; a null or whitespace value makes every actor
    /// check fail.
    /// </summary>
    public string? Actor;
    /// <summary>
    /// Must be assigned before RunAsync or SaveAsync, which both await it before doing any work.
    /// </summary>
    public Func<Task>? CheckOwnership;
    public readonly Dictionary<Guid, ContentItemDescriptor> PreparedTargets = [];
    public readonly Dictionary<Guid, ContentEditCoordinate> Targets = [];
    /// <summary>
    /// Item id to the set of field ids it may write; keys are always added together with Targets,
    /// so indexing after a Targets hit cannot miss.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> _allowed = [];
    /// <summary>
    /// Item id to the revision the next save must send; holds null while a write is in flight or
    /// after a write failed.
    /// </summary>
    private readonly Dictionary<Guid, string?> _revisions = [];
    public readonly SemaphoreSlim Gate = new(1, 1);
    public CancellationToken Cancellation;
    /// <summary>
    /// Selects the mode; Capture refuses when set and CaptureUnchecked refuses when clear, so one
    /// scope never mixes both.
    /// </summary>
    public bool SavesUnchecked;
    /// <summary>
    /// Set by RunAsync on any exception and never cleared, so one failed callback blocks every
    /// later RunAsync on this scope.
    /// </summary>
    private Exception? _failure;

    public void RequireActor(string actor)
    {
        if (string.IsNullOrWhiteSpace(Actor) || !string.Equals(Actor, actor, StringComparison.OrdinalIgnoreCase))
            throw new ContentReadOnlyException("Translation requires its captured initiating user.");
    }

    /// <summary>
    /// All checks run before any dictionary changes, so a rejected view leaves the scope untouched;
    /// an empty field list passes here, unlike in CaptureUnchecked.
    /// </summary>
    public void Capture(ContentEditCoordinate coordinate, IEnumerable<Guid> fields, EditingView view,
        ContentEditCoordinate viewCoordinate)
    {
        if (SavesUnchecked) throw new ContentWriteUnavailableException(
            "A translation that saves unchecked captures no revision-checked view.");
        if (view is not { CanEdit: true, Revision: not null })
            throw new ContentReadOnlyException(view?.ReadOnlyReason ?? "The translation target cannot be edited.");
        if (coordinate is null || !coordinate.Equals(viewCoordinate))
            throw new ContentWriteUnavailableException("The translation view resolved to another coordinate.");
        // Duplicate field ids collapse, and each remaining id must appear in the view and be
        // writable.
        var ids = new HashSet<Guid>(fields);
        foreach (var id in ids)
        {
            var value = view.Field(id) ?? throw new ContentWriteUnavailableException(
                "The translation view omitted a requested field.");
            if (!value.CanWrite) throw new ContentReadOnlyException(value.ReadOnlyReason);
        }
        // Dictionary.Add throws on an item captured twice, and because Targets is added first, a
        // duplicate fails before _allowed or _revisions change.
        Targets.Add(coordinate.Item.ItemId, viewCoordinate);
        _allowed.Add(coordinate.Item.ItemId, ids);
        _revisions.Add(coordinate.Item.ItemId, view.Revision!.Value);
    }

    public void CaptureUnchecked(ContentEditCoordinate coordinate, IEnumerable<Guid> fields)
    {
        if (!SavesUnchecked) throw new ContentRevisionRequiredException();
        if (coordinate is null) throw new ArgumentNullException(nameof(coordinate));
        // A version of zero or below, for example 0, means nothing was prepared for this target.
        if (coordinate.Version <= 0)
            throw new ContentWriteUnavailableException("The translation target has no prepared version.");
        // A null field list becomes empty and is then rejected with the same error as an empty
        // one.
        var ids = new HashSet<Guid>(fields ?? []);
        if (ids.Count == 0 || ids.Contains(Guid.Empty))
            throw new ContentWriteUnavailableException("The translation target names no field to write.");
        Targets.Add(coordinate.Item.ItemId, coordinate);
        _allowed.Add(coordinate.Item.ItemId, ids);
    }

    /// <summary>
    /// Both the item and the specific field must have been captured; a field not listed at capture
    /// is refused even when its item is known.
    /// </summary>
    public ContentEditCoordinate RequireField(Guid itemId, Guid fieldId)
    {
        if (!Targets.TryGetValue(itemId, out var coordinate) || !_allowed[itemId].Contains(fieldId))
            throw new ContentWriteUnavailableException(
                "The translated field was not captured before provider execution.");
        return coordinate;
    }

    public async Task RunAsync(string actor, Func<Task> action)
    {
        // The actor is checked before waiting on the gate, so a wrong actor never queues.
        RequireActor(actor);
        // Waiting honours Cancellation, and the permit is released in finally only after it was
        // acquired.
        await Gate.WaitAsync(Cancellation);
        try
        {
            if (_failure is not null) throw new ContentWriteUnavailableException(
                "An earlier translation callback failed; reload before continuing.");
            Cancellation.ThrowIfCancellationRequested();
            // Ownership is rechecked inside the gate before each action.
            await CheckOwnership!();
            await action();
        }
        catch (Exception ex)
        {
            // Cancellation, ownership and action failures are all recorded here before being
            // rethrown.
            _failure = ex;
            throw;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task SaveAsync(EditFieldOperation operation, string actor,
        Func<EditFieldOperation, Task<string>> execute)
    {
        RequireActor(actor);
        Cancellation.ThrowIfCancellationRequested();
        await CheckOwnership!();
        // The field must be captured before the mode branch, so both modes refuse uncaptured
        // fields.
        var coordinate = RequireField(operation.ItemId, operation.FieldId);
        if (SavesUnchecked)
        {
            await SaveUncheckedAsync(operation, coordinate, execute);
            return;
        }
        // In checked mode Capture added this key, so the lookup succeeds; a null value means the
        // previous save did not finish cleanly.
        var revision = _revisions[operation.ItemId];
        if (string.IsNullOrWhiteSpace(revision)) throw new ContentRevisionRequiredException();
        operation.ExpectedCoordinate = coordinate;
        operation.ExpectedRevision = revision;
        // Cleared before execute, so if execute throws or reports an error, every later save of
        // this item fails until a receipt restores a revision.
        _revisions[operation.ItemId] = null; // single use
        
        var error = await execute(operation);
        if (!string.IsNullOrEmpty(error))
            throw new InvalidOperationException($"Could not save translated field: {error}");
        // The receipt must match the captured coordinate, not be deleted, and carry a revision.
        var receipt = operation.ContentWriteReceipt;
        if (receipt is null || !coordinate.Equals(receipt.Coordinate) || receipt.Deleted
            || string.IsNullOrWhiteSpace(receipt.Revision))
            throw new ContentWriteUnavailableException(
                "Translation write committed without a reusable revision; reload before continuing.");
        // Chains saves: captured at revision r1, the first save sends r1 and the receipt's r2 is
        // stored, so the second save sends r2.
        _revisions[operation.ItemId] = receipt.Revision;
    }

    /// <summary>
    /// Clears both expected values so the write carries no coordinate or revision condition.
    /// </summary>
    private static async Task SaveUncheckedAsync(EditFieldOperation operation,
        ContentEditCoordinate coordinate, Func<EditFieldOperation, Task<string>> execute)
    {
        // No revision is captured or sent in this mode.
        operation.ExpectedCoordinate = null;
        operation.ExpectedRevision = null;
        var error = await execute(operation);
        if (!string.IsNullOrEmpty(error))
            throw new InvalidOperationException($"Could not save translated field: {error}");
        // A recorded target coordinate, when present, must agree with the capture.
        var recorded = operation.RecordedTargetCoordinate;
        // A missing recorded coordinate is accepted; only a present one that differs is rejected.
        if (recorded is not null && !coordinate.Equals(recorded))
            throw new ContentWriteUnavailableException(
                "The translated field resolved to another coordinate; reload before continuing.");
        // A missing receipt is also accepted here, unlike in SaveAsync's checked path.
        if (operation.ContentWriteReceipt is { } receipt
            && (!coordinate.Equals(receipt.Coordinate) || receipt.Deleted))
            throw new ContentWriteUnavailableException(
                "The translated field's save answered another coordinate; reload before continuing.");
    }
}

/// <summary>
/// Implementations that override only the obsolete descriptor overload still get the adapter route
/// through the default member.
/// </summary>
public interface ITranslationFieldFilter
{
    /// <summary>
    /// Passes this filter to the adapter.
    /// </summary>
    public bool ShouldSkipField(TranslationContentField field) =>
        TranslationDescriptorAdapter.ShouldSkipField(this, field);

    [Obsolete("Descriptor-typed translation field filters are adapted for one release and removed in " +
              "Ixrovik 2.1. Implement ShouldSkipField(TranslationContentField).")]
    public bool ShouldSkipField(ContentFieldDescriptor field) =>
        throw TranslationDescriptorAdapter.NotImplemented(GetType(), nameof(ShouldSkipField));
}

public interface ITranslationFieldHandler
{
    int Priority { get; }

    /// <summary>
    /// Each default member passes this handler to the matching adapter method.
    /// </summary>
    public bool CanHandle(TranslationContentField field) =>
        TranslationDescriptorAdapter.CanHandle(this, field);

    public TranslationField CreateTranslationField(TranslationContentField field) =>
        TranslationDescriptorAdapter.CreateTranslationField(this, field);

    public Task<string> GetTargetFieldValue(TranslatedField translatedField, TranslationContentField target) =>
        TranslationDescriptorAdapter.GetTargetFieldValue(this, translatedField, target);

    [Obsolete("Descriptor-typed translation field handlers are adapted for one release and removed in " +
              "Ixrovik 2.1. Implement CanHandle(TranslationContentField), CreateTranslationField(" +
              "TranslationContentField) and GetTargetFieldValue(TranslatedField, TranslationContentField).")]
    public bool CanHandle(ContentFieldDescriptor field) =>
        throw TranslationDescriptorAdapter.NotImplemented(GetType(), nameof(CanHandle));

    [Obsolete("Descriptor-typed translation field handlers are adapted for one release and removed in " +
              "Ixrovik 2.1. Implement CanHandle(TranslationContentField), CreateTranslationField(" +
              "TranslationContentField) and GetTargetFieldValue(TranslatedField, TranslationContentField).")]
    public TranslationField CreateTranslationField(ContentFieldDescriptor field, ContentItemDescriptor owner) =>
        throw TranslationDescriptorAdapter.NotImplemented(GetType(), nameof(CreateTranslationField));

    [Obsolete("Descriptor-typed translation field handlers are adapted for one release and removed in " +
              "Ixrovik 2.1. Implement CanHandle(TranslationContentField), CreateTranslationField(" +
              "TranslationContentField) and GetTargetFieldValue(TranslatedField, TranslationContentField).")]
    public Task<string> GetTargetFieldValue(string targetLanguage, string databaseName,
        TranslatedField translatedField, ContentItemDescriptor targetItem) =>
        throw TranslationDescriptorAdapter.NotImplemented(GetType(), nameof(GetTargetFieldValue));
}

public interface ITranslationService
{
    string Name { get; }

    Guid GetSettingsTemplateId();

    /// <summary>
    /// Defaults to an empty list when a service declares no settings fields.
    /// </summary>
    IReadOnlyList<TranslationProviderField> SettingsFields => [];

    /// <summary>
    /// Passes this service and every argument unchanged to the adapter.
    /// </summary>
    public Task<TranslationResult> TranslateFields(List<TranslationField> fields, string targetLanguage,
        ContentRef contextItem, Func<TranslatedField, Task>? fieldTranslated,
        Action<TranslationProgress>? reportProgress, string? metadata) =>
        TranslationDescriptorAdapter.TranslateFields(this, fields, targetLanguage, contextItem,
            fieldTranslated, reportProgress, metadata);

    [Obsolete("Descriptor-typed translation services are adapted for one release and removed in " +
              "Ixrovik 2.1. Implement TranslateFields(List<TranslationField>, string, ContentRef, ...).")]
    public Task<TranslationResult> TranslateFields(List<TranslationField> fields, string targetLanguage,
        ContentItemDescriptor contextItem, Func<TranslatedField, Task>? fieldTranslated,
        Action<TranslationProgress>? reportProgress, string? metadata) =>
        throw TranslationDescriptorAdapter.NotImplemented(GetType(), nameof(TranslateFields));
}
