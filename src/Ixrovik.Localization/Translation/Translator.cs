/*
 * Translates a content item and the component datasources it places into another locale of the
 * same store, then writes the results back one field at a time. TranslateQueued resolves the
 * source and target rows and hands off to Translate. Translate installs an async-local
 * TranslationWriteScope and prepares target versions through PrepareItemsForTranslation,
 * PrepareTargetItem and CopyLayoutToTargetItem. CaptureTargetsAsync then records each target's
 * coordinate, revision and allowed fields, the translation service runs, and UpdateFields and
 * SaveFieldValues write each value against the revision chained from the previous write. Pending
 * field indicators are broadcast before the provider runs and settled in Translate's finally
 * block, so editors see them end whether the run succeeds or fails. Per-flow state lives in
 * AsyncLocal fields, while progress throttling is shared per instance and keyed by store, item and
 * locale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Layout;
using Ixrovik.Localization.Translation.Models;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Utils;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;

namespace Ixrovik.Localization.Translation;

public class Translator : ITranslator
{
    /// <summary>
    /// Coordinate of the version PrepareTargetItem has just created. CopyLayoutToTargetItem refuses
    /// any other target, so layout and field initialization only touch that fresh version. Because
    /// the field is AsyncLocal, concurrent flows each see their own value.
    /// </summary>
    private readonly AsyncLocal<ContentEditCoordinate?> _initializingVersion = new();
    /// <summary>
    /// Scope of the Translate call running in this async flow. UpdateFields and SaveFieldValues
    /// throw ContentRevisionRequiredException when it is absent, so translated values are only
    /// written inside Translate. Translate restores the previous value in its finally block.
    /// </summary>
    internal readonly AsyncLocal<TranslationWriteScope?> _writeScope = new();
    /// <summary>
    /// Keys from GetSavedFieldKey for every field whose write succeeded in the current flow. The
    /// field is static but AsyncLocal, so each flow has its own set.
    /// SettlePendingAnnouncementsAsync skips these keys because their indicator was already
    /// replaced by the real write.
    /// </summary>
    private static readonly AsyncLocal<ConcurrentDictionary<string, byte>?> _savedFieldKeys = new();
    /// <summary>
    /// Source composition that PerLanguageCompositionError has just verified.
    /// GetDatasourceItemsFromComposition reuses it for the same item instead of loading it again.
    /// PrepareItemsForTranslation clears it once candidates are gathered, so it serves only that
    /// one gather.
    /// </summary>
    private static readonly AsyncLocal<CompositionView?> _validatedComposition = new();
    /// <summary>
    /// Throttle state for ReportProgress, keyed by "store|itemId|locale". It is shared by every
    /// flow that uses this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProgressState> _progress = new();

    /// <summary>
    /// Last broadcast time and progress of one key. A LastProgress of -1 marks that nothing has
    /// been sent yet.
    /// </summary>
    private sealed class ProgressState
    {
        public DateTime LastTime { get; set; }
        public double LastProgress { get; set; }
    }

    /// <summary>
    /// Bookkeeping for one Translate call. All dictionaries are keyed by target item id, and
    /// Translate creates a fresh instance per call so nothing leaks between runs.
    /// </summary>
    internal sealed class TranslationWriteScope
    {
        /// <summary>
        /// Set by Translate. It throws OperationCanceledException when the token is cancelled, when
        /// a queued row's heartbeat fails or when the queued job is aborted. It is called before
        /// each write.
        /// </summary>
        public Func<Task>? CheckOwnership;
        public CancellationToken Cancellation;
        /// <summary>
        /// Incremented when the store confirms a version, even one later found unusable. When
        /// CreatedVersions or CommittedFieldWrites is nonzero on failure, Translate wraps the error
        /// to say earlier work has already committed.
        /// </summary>
        public int CreatedVersions;
        public int CommittedFieldWrites;
        /// <summary>
        /// Coordinate, reference and version of each target as seen right after preparation. Every
        /// later write must land on exactly these.
        /// </summary>
        public readonly Dictionary<Guid, CapturedTarget> Captured = [];
        public readonly Dictionary<Guid, ContractRow> PreparedTargets = [];
        public readonly Dictionary<Guid, HashSet<Guid>> AllowedFields = [];
        /// <summary>
        /// Last known revision per item. It starts from the editing view at capture, is replaced by
        /// each write's receipt revision, and is set to null when a receipt cannot be reused, which
        /// makes any later write throw ContentRevisionRequiredException.
        /// </summary>
        public readonly Dictionary<Guid, string?> Revisions = [];
        /// <summary>
        /// Source text per (item id, field id), taken before the provider runs. UpdateFields uses
        /// it to fill a translated field whose SourceValue came back null.
        /// </summary>
        public readonly Dictionary<KeyValuePair<Guid, Guid>, string?> SourceValues = [];
        /// <summary>
        /// Single-permit semaphore, so overlapping UpdateFields calls on one scope run one after
        /// another and each sees the revision the previous one stored.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    /// <summary>
    /// Immutable snapshot of one captured target. UpdateFields checks reads against Version and
    /// Reference, SaveFieldValues sends Coordinate as the expected coordinate, and settlement
    /// reloads Reference.
    /// </summary>
    internal sealed class CapturedTarget
    {
        public CapturedTarget(ContentRef reference, ContentEditCoordinate coordinate, int version)
        {
            Reference = reference;
            Coordinate = coordinate;
            Version = version;
        }

        public ContentRef Reference { get; }
        public ContentEditCoordinate Coordinate { get; }
        public int Version { get; }
    }

    /// <summary>
    /// Runs after preparation so it records the new versions, not the ones passed in. For each
    /// distinct item id among the fields, it reads the row at its prepared version and checks that
    /// store, item, locale and version all match. It then checks the user may write there and loads
    /// an editable view with a revision. Finally it stores the allowed field ids, source values,
    /// captured target and revision. Dictionary.Add throws on an item id already captured in the
    /// scope.
    /// </summary>
    internal async Task CaptureTargetsAsync(TranslationWriteScope scope, ContractRow target,
        IEnumerable<TranslationField> fields, EditSession session)
    {
        var store = RequireStore(target);
        // The subject is null when the resolver is missing or the account does not exist; it is
        // passed as-is to the permission check below.
        var actorSubject = DescribeExistingAccount(RequireWriteUserName(session));
        var backend = Backend(store) ?? throw new ContentWriteUnavailableException(
            "Translation requires the store's editing contract.");
        if (!backend.Capabilities.Supports(ContentOperation.Save))
            throw new ContentWriteUnavailableException("Translation requires the store to declare the contract save.");

        // Guid.Parse throws FormatException when a field carries an item id that is not a Guid.
        foreach (var group in fields.GroupBy(field => Guid.Parse(field.ItemId)))
        {
            ContractRow item;
            Task<EditingView?> loading;
            EditingView? view;
            // The editing load is started while impersonating and awaited after the using block
            // ends, so the impersonation scope never spans an await.
            using (Impersonate(ResolveWriteUserName(session)))
            {
                // The main target is read at its own version. A datasource is read at the version
                // PrepareItemsForTranslation created for it. An item with neither is read at its
                // current version, which passes null.
                var readTarget = group.Key == target.ItemId
                    ? target
                    : scope.PreparedTargets.TryGetValue(group.Key, out var prepared) ? prepared : null;
                item = Row(store, group.Key, target.Locale, readTarget?.Version)
                       ?? throw new ContentReadOnlyException("The translation target cannot be read.");
                // With a readTarget, the version must match exactly. Without one, whatever current
                // version was read is accepted.
                if (!string.Equals(item.StoreId, store, StringComparison.Ordinal)
                    || item.ItemId != group.Key || item.Locale != target.Locale
                    || readTarget is not null && item.Version != readTarget.Version)
                {
                    throw new ContentWriteUnavailableException(
                        "The translation target resolved to another coordinate.");
                }
                if (!TranslationRequestCoordinates.CanWriteTargetAs(actorSubject, store, item.ItemId, item.Locale,
                        item.Locale, item.Version))
                {
                    throw new ContentReadOnlyException(
                        "The initiating user cannot write the captured translation target.");
                }
                loading = backend.Editable.LoadForEditingAsync(item.Stub.Reference);
            }
            view = await loading;
            // A null view or one that cannot be edited stops the whole capture, so no field of any
            // item is written.
            if (view is not { CanEdit: true })
                throw new ContentReadOnlyException(view?.ReadOnlyReason ?? "The translation target cannot be edited.");
            // Without a revision, later writes would have nothing to send as their expected
            // revision.
            if (!view.Reference.Equals(item.Stub.Reference) || view.Revision is null)
            {
                throw new ContentWriteUnavailableException(
                    "The translation snapshot resolved to another coordinate.");
            }
            scope.AllowedFields.Add(item.ItemId, new HashSet<Guid>(group.Select(field => Guid.Parse(field.FieldId))));
            // SourceValue is preferred and falls back to FieldValue. For a field whose SourceValue
            // is null and whose FieldValue is "Welcome", "Welcome" is stored.
            foreach (var field in group)
                scope.SourceValues[new KeyValuePair<Guid, Guid>(item.ItemId, Guid.Parse(field.FieldId))]
                    = field.SourceValue ?? field.FieldValue;
            scope.Captured.Add(item.ItemId,
                new CapturedTarget(view.Reference, CoordinateOf(item), item.Version));
            scope.Revisions.Add(item.ItemId, view.Revision.Value);
        }
    }

    /// <summary>
    /// Delegates to the full constructor with no field filters and no explicit optional services,
    /// so those fall back to the service locator or stay null.
    /// </summary>
    public Translator(TranslationManager translationManager, EditService editService,
        ITraceLog traceLog, IEnumerable<ITranslationFieldHandler> fieldHandlers)
        : this(translationManager, editService, traceLog, fieldHandlers, null, null, null, null)
    {
    }

    public Translator(TranslationManager translationManager, EditService editService,
        ITraceLog traceLog,
        IEnumerable<ITranslationFieldHandler> fieldHandlers,
        IEnumerable<ITranslationFieldFilter> fieldFilters,
        IContentExtensions? extensions = null,
        IContentSubjectResolver? subjects = null,
        IActingContextSwitcher? actingContext = null,
        IContentStores? contentStores = null)
    {
        _translationManager = translationManager;
        _batchNotificationManager = GetSharedBatchNotificationManager();
        _traceLog = traceLog;
        _editService = editService;
        // Handlers are sorted by descending Priority, so the FirstOrDefault lookups elsewhere pick
        // the highest-priority handler that can handle a field. LINQ's stable sort keeps
        // registration order among equal priorities.
        _fieldHandlers = (fieldHandlers ?? Enumerable.Empty<ITranslationFieldHandler>())
            .OrderByDescending(handler => handler.Priority)
            .ToList();
        // A null filter list becomes empty, so ShouldSkipFieldForTranslation then skips nothing.
        _fieldFilters = fieldFilters?.ToList() ?? [];
        _extensions = extensions ?? ServiceLocator.ServiceProvider?.GetService<IContentExtensions>();
        // No locator fallback here. The Stores property falls back to ContractRowReads.Stores when
        // this is null.
        _contentStores = contentStores;
        _subjects = subjects ?? ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>();
        _actingContext = actingContext ?? ServiceLocator.ServiceProvider?.GetService<IActingContextSwitcher>();
        _sqlRetryHelper = new SqlRetryHelper(traceLog);
    }

    /// <summary>
    /// Every instance reports through the same shared BatchNotificationManager.
    /// </summary>
    public static BatchNotificationManager GetSharedBatchNotificationManager()
    {
        return BatchNotificationManager.Shared;
    }

    /// <summary>
    /// Returns the row that translation should write into. For a single-version store this is the
    /// target unchanged. For a multi-version store it is a new version created through
    /// AddVersionAsync and then initialized by CopyLayoutToTargetItem. Before anything is created,
    /// it checks that both rows share a store, that the user may read the source and write the
    /// target, and that the store is declared writable.
    /// </summary>
    public virtual ContractRow PrepareTargetItem(
        ContractRow sourceItem,
        ContractRow targetItem,
        bool broadcastVersionAdded = true,
        EditSession? session = null)
    {
        if (sourceItem is null) throw new ArgumentNullException(nameof(sourceItem));
        if (targetItem is null) throw new ArgumentNullException(nameof(targetItem));
        if (!string.Equals(RequireStore(sourceItem), RequireStore(targetItem), StringComparison.Ordinal))
            throw new ContentReadOnlyException("Translation source and target stores differ.");

        var targetUser = RequireWriteUserName(session);
        var actorSubject = DescribeExistingAccount(targetUser);
        if (!TranslationRequestCoordinates.CanReadAs(actorSubject, RequireStore(sourceItem),
                sourceItem.ItemId, sourceItem.Locale)
            || !TranslationRequestCoordinates.CanWriteTargetAs(actorSubject, RequireStore(targetItem),
                targetItem.ItemId, sourceItem.Locale, targetItem.Locale, targetItem.Version))
        {
            throw new ContentReadOnlyException("The initiating user cannot translate the selected content coordinate.");
        }
        // A store that is missing from the declared list counts as not writable.
        if (StoreDeclared(RequireStore(targetItem))?.CanWrite != true)
            throw new ContentReadOnlyException("The translation store is not writable.");

        var versioning = Backend(RequireStore(targetItem))?.Versioning;
        // A single-version store is written in place, so no version is created and no
        // initialization runs.
        if (versioning == ContentVersioning.Single)
            return targetItem;
        if (versioning != ContentVersioning.Multiple)
            throw new ContentWriteUnavailableException("The translation store does not declare whether it keeps versions.");
        // Only checked inside a Translate scope; direct callers have no token to observe.
        if (_writeScope.Value is { } scope) scope.Cancellation.ThrowIfCancellationRequested();
        var backend = Backend(RequireStore(targetItem));
        if (backend?.Mutations is null || !backend.Capabilities.Supports(ContentOperation.AddVersion))
        {
            throw new ContentWriteUnavailableException(
                "The translation store does not declare version creation through the editing contracts.");
        }
        // When the locales match, the new version is created from the target itself. Otherwise it
        // is created from the source reference in the target locale, carrying the fields
        // CarriedFieldsOf selects.
        var request = string.Equals(sourceItem.Locale, targetItem.Locale, StringComparison.OrdinalIgnoreCase)
            ? new ContentVersionCreation(targetItem.Stub.Reference, targetItem.Locale)
            : new ContentVersionCreation(sourceItem.Stub.Reference, targetItem.Locale,
                CarriedFieldsOf(backend, sourceItem));
        MutationOutcome outcome;
        // Using a null resource is legal, so version-added notifications are suppressed only when
        // broadcastVersionAdded is false. The session context is likewise switched in only when
        // broadcasting. The call blocks synchronously on the async mutation.
        using (broadcastVersionAdded ? null : new VersionAddedNotificationDisabler())
        using (new TrackEditOperationDisabler())
        using (new EditSessionContextSwitcher(broadcastVersionAdded ? session : null))
        using (SystemContentScope.Enter())
            outcome = backend.Mutations.AddVersionAsync(request).GetAwaiter().GetResult();

        var newVersion = VersionAddedBy(outcome, backend, targetItem);

        // The new version is read back by its persisted number and must match store, locale and
        // version before any initialization touches it.
        var newTarget = Row(RequireStore(targetItem), targetItem.ItemId, targetItem.Locale, newVersion);
        if (newTarget == null)
        {
            throw new InvalidOperationException(
                $"Could not create a version for item {targetItem.ItemId.Braced()} in language {targetItem.Locale}.");
        }
        if (newTarget.StoreId != RequireStore(targetItem) || newTarget.Locale != targetItem.Locale
            || newTarget.Version != newVersion)
        {
            throw new ContentWriteUnavailableException(
                "Version creation returned another coordinate; initialization was stopped.");
        }

        // The previous value is kept and restored in finally, so a nested preparation within the
        // same flow leaves the outer coordinate intact.
        var previousInitialization = _initializingVersion.Value;
        _initializingVersion.Value = CoordinateOf(newTarget);
        try
        {
            CopyLayoutToTargetItem(sourceItem, newTarget);
        }
        catch (Exception exception)
        {
            // Any initialization failure is wrapped. The created version and any field patch
            // already saved stay in the store.
            throw new InvalidOperationException("The target version was created, but translation initialization failed. The created version and any earlier initialization writes remain; reload before retrying.", exception);
        }
        finally
        {
            _initializingVersion.Value = previousInitialization;
        }

        return newTarget;
    }

    /// <summary>
    /// Returns the names of the source's own non-standard fields that are not translatable and that
    /// UntranslatableFieldCopyPolicy says to copy, judged on the value from the listing that
    /// includes carried values. Translatable fields are skipped here because translation overwrites
    /// them. For a source with translatable "Title" and copyable "Image", the result is ["Image"].
    /// </summary>
    private IReadOnlyList<string> CarriedFieldsOf(ContentBackend backend, ContractRow sourceItem)
    {
        var reference = sourceItem.Stub.Reference;
        var sourceFields = NativeListing(backend, reference, ContentFieldInheritance.OwnOnly);
        var carriedSource = NativeListing(backend, reference, ContentFieldInheritance.IncludeCarried);
        // Both listings are required; a null from either means the store cannot list whole-item
        // fields.
        if (sourceFields is null || carriedSource is null)
        {
            throw new ContentWriteUnavailableException(
                "Translation preparation requires the store's whole-item field list.");
        }
        // When names repeat, ByName keeps the first value listed.
        var carriedValues = ByName(carriedSource);
        var sourceType = TypeOf(backend, reference);
        var names = new List<string>();
        foreach (var value in sourceFields)
        {
            if (value.Kind == ContentFieldKind.Standard) continue;
            var field = FieldOf(sourceItem, value, sourceType);
            if (IsValidFieldForTranslation(field)) continue;

            carriedValues.TryGetValue(value.Name, out var carried);
            if (UntranslatableFieldCopyPolicy.ShouldCopy(value.Name, field.TypeKey, field.IsShared,
                    carried?.NativeValue)
                && !names.Contains(value.Name, StringComparer.Ordinal))
            {
                names.Add(value.Name);
            }
        }
        return names;
    }

    /// <summary>
    /// Maps the mutation outcome to the persisted version number or to an exception. Success
    /// requires the first touched coordinate to be a fixed version of the same item and store.
    /// </summary>
    private int VersionAddedBy(MutationOutcome outcome, ContentBackend backend, ContractRow targetItem)
    {
        switch (outcome)
        {
            case MutationOutcome.Succeeded success:
                // The version is counted as created before its receipt is checked, so a confirmed
                // creation with an unusable receipt still marks the run as having committed work.
                if (_writeScope.Value is { } scope) scope.CreatedVersions++;
                var touched = success.Receipt?.Touched.FirstOrDefault();
                if (touched is null || touched.Version.IsMoving || touched.ItemId != targetItem.ItemId
                    || !string.Equals(touched.StoreId, RequireStore(targetItem), StringComparison.Ordinal))
                {
                    throw new ContentWriteUnavailableException("Version creation returned another coordinate; initialization was stopped.");
                }
                return backend.Editable.PersistedVersionOf(touched.Version);
            case MutationOutcome.Partial partial:
                // A partial outcome means the version exists, so it is counted before the error is
                // raised.
                if (_writeScope.Value is { } partialScope) partialScope.CreatedVersions++;
                throw new InvalidOperationException(
                    $"The target version was created, but translation initialization failed: {string.Join("; ", partial.Remaining.Select(step => step.Description))}. The created version remains; reload before retrying.");
            case MutationOutcome.Rejected rejected:
                // Only a permission refusal becomes ContentReadOnlyException. Any other refusal
                // lists its details as "Field: Message" joined with "; ".
                if (rejected.Kind == MutationOutcome.RejectionKind.PermissionDenied)
                    throw new ContentReadOnlyException(rejected.Message);
                throw new ContentWriteUnavailableException(
                    $"Version creation was refused: {rejected.Message}" +
                    (rejected.Details.Count == 0 ? string.Empty : $" ({string.Join("; ", rejected.Details.Select(detail => $"{detail.Field}: {detail.Message}"))})"));
            case MutationOutcome.Conflict conflict:
                throw new ContentRevisionConflictException(conflict.CurrentRevision?.Value);
            default:
                throw new ContentWriteUnavailableException(
                    "Version creation was not confirmed by the store; reload before continuing.");
        }
    }

    /// <summary>
    /// Initializes the new version from the source. Each non-standard source field that the target
    /// also owns and that is translatable gets the source's canonical value, saved in one patch
    /// against the loaded revision. The source's device layout is then applied when it has a
    /// definition. Every exception is logged and rethrown.
    /// </summary>
    protected virtual void CopyLayoutToTargetItem(ContractRow sourceItem, ContractRow targetItem)
    {
        try
        {
            var store = RequireStore(targetItem);
            // Only the coordinate recorded in _initializingVersion by PrepareTargetItem is
            // accepted, and only from a source in the same store.
            if (!CoordinateOf(targetItem).Equals(_initializingVersion.Value) || sourceItem.StoreId != store)
            {
                throw new ContentWriteUnavailableException(
                    "Layout initialization is limited to the newly created version in the source store.");
            }
            var backend = Backend(store)
                ?? throw new ContentWriteUnavailableException("Translation preparation requires the store's editing contract.");
            var target = targetItem.Stub.Reference;
            var source = sourceItem.Stub.Reference;
            var targetEdit = backend.Editable.LoadForEditingAsync(target).GetAwaiter().GetResult();
            if (targetEdit is not { CanEdit: true, Revision: not null } || !target.Equals(targetEdit.Reference))
                throw new ContentReadOnlyException(targetEdit?.ReadOnlyReason ?? "Translation preparation target is unavailable.");
            var targetRevision = targetEdit.Revision;
            var ownTargetFields = NativeListing(backend, target, ContentFieldInheritance.OwnOnly);
            var sourceFields = NativeListing(backend, source, ContentFieldInheritance.OwnOnly);
            if (ownTargetFields is null || sourceFields is null)
            {
                throw new ContentWriteUnavailableException(
                    "Translation preparation requires the store's whole-item field list.");
            }
            var ownedTargetByName = ByName(ownTargetFields);
            var sourceType = TypeOf(backend, source);
            var changes = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var value in sourceFields)
            {
                // Fields the target does not own, such as ones it only inherits, are left alone.
                if (value.Kind == ContentFieldKind.Standard || !ownedTargetByName.ContainsKey(value.Name))
                    continue;
                var field = FieldOf(sourceItem, value, sourceType);
                if (!IsValidFieldForTranslation(field)) continue;
                if (targetEdit.Field(value.Name)?.CanWrite == true)
                    changes[value.Name] = value.CanonicalValue;
                else
                    _traceLog.Warn<Translator>($"Field {value.Name} on {targetItem.ItemId.Braced()} is read-only on the new version and keeps its value.");
            }
            var layouts = LayoutsOf(store);
            // Read before the save so the layout copied is the source's device layout.
            var sourceLayout = layouts?.LayoutOf(source, LayoutKind.Device);
            // No patch is sent when nothing is writable, so no empty save takes place.
            if (changes.Count > 0)
            {
                if (_writeScope.Value is { } restoreScope) restoreScope.Cancellation.ThrowIfCancellationRequested();
                using var permission = SystemContentScope.Enter();
                var saveOutcome = backend.Editable.SaveAsync(target, new FieldPatch(changes), targetRevision)
                    .GetAwaiter().GetResult();
                // RevisionAfter throws on anything but a confirmed success that touched this
                // target.
                targetRevision = RevisionAfter(saveOutcome, target);
            }

            if (sourceLayout?.HasDefinition == true)
            {
                if (_writeScope.Value is { } restoreScope) restoreScope.Cancellation.ThrowIfCancellationRequested();
                using var permission = SystemContentScope.Enter();
                // layouts is non-null here because sourceLayout can only be non-null when it was.
                layouts!.InitializeLayout(target, sourceLayout);
            }
        }
        catch (Exception ex)
        {
            _traceLog.Error<Translator>($"Error copying layout to target item {targetItem.ItemId.Braced()} in language {targetItem.Locale}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// A success yields the new revision only when the receipt has one and lists the target among
    /// the touched references. A success without both still throws, because later writes would need
    /// that revision.
    /// </summary>
    private static RevisionToken RevisionAfter(MutationOutcome outcome, ContentRef target) => outcome switch
    {
        MutationOutcome.Succeeded success when success.Receipt?.NewRevision is not null
            && success.Receipt.Touched.Any(target.Equals) => success.Receipt.NewRevision,
        MutationOutcome.Succeeded => throw new ContentWriteUnavailableException(
            "Version fields committed without a reusable revision; reload before continuing."),
        MutationOutcome.Conflict conflict => throw new ContentRevisionConflictException(
            conflict.CurrentRevision?.Value),
        MutationOutcome.Rejected rejected => throw new ContentWriteUnavailableException(
            $"Translation preparation was refused: {rejected.Message}" +
            (rejected.Details.Count == 0 ? string.Empty : $" ({string.Join("; ", rejected.Details.Select(detail => $"{detail.Field}: {detail.Message}"))})")),
        _ => throw new ContentWriteUnavailableException(
            "Translation preparation was not confirmed by the store; reload before continuing.")
    };

    /// <summary>
    /// Resolves the current source and target rows of a queued record in its two locales, then
    /// delegates to Translate with the record as the claimed row. The catch covers failures while
    /// resolving rows, and anything Translate lets escape. These are marked as errors on the queue,
    /// sent as a batch event, and followed by a batch completion check.
    /// </summary>
    public async Task TranslateQueued(
        TranslationRecord row,
        ITranslationService translationService,
        EditSession session,
        string? jobId,
        string workerId,
        CancellationToken cancellationToken = default)
    {
        if (row is null)
            throw new ArgumentNullException(nameof(row));

        // The queue manager may be absent, in which case no row is marked and the error event
        // carries no write result.
        var queueManager = ServiceLocator.ServiceProvider?.GetService<TranslationQueueManager>();
        var notifications = GetSharedBatchNotificationManager();

        try
        {
            var userName = ResolveWriteUserName(session);
            ContractRow? sourceItem, targetItem;
            // Rows are read as the initiating user. RequireStore throws on a blank store, inside
            // the try.
            using (Impersonate(userName))
            {
                sourceItem = Row(RequireStore(row.Store), row.ItemId, row.SourceLanguage, null);
                targetItem = Row(RequireStore(row.Store), row.ItemId, row.TargetLanguage, null);
            }

            // A row that resolves outside the record's store is refused before the existence
            // checks.
            if (sourceItem is not null && !string.Equals(sourceItem.StoreId, row.Store, StringComparison.Ordinal)
                || targetItem is not null && !string.Equals(targetItem.StoreId, row.Store, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The queued translation resolved to another store.");
            }

            if (sourceItem == null)
            {
                throw new InvalidOperationException($"Source item {row.ItemId} was not found in language '{row.SourceLanguage}'.");
            }

            if (targetItem == null)
            {
                throw new InvalidOperationException($"Target item {row.ItemId} was not found in language '{row.TargetLanguage}'.");
            }

            await Translate(
                sourceItem,
                targetItem,
                translationService,
                session,
                row.Metadata,
                jobId,
                row.BatchId,
                row.Id,
                workerId,
                cancellationToken,
                row);
        }
        catch (Exception ex)
        {
            var error = queueManager != null
                ? await queueManager.MarkErrorAsync(row.Id, workerId, ex.ToString())
                : null;

            await NotifyBatchJobUpdateAsync("translation-error", row.BatchId, row.Id, error);
            await notifications.CheckBatchCompletion(row.BatchId);
        }
    }

    /// <summary>
    /// Runs one translation end to end. In order, it checks ownership, prepares and captures
    /// targets, logs or reuses a translation id, writes empty fields, announces pending fields,
    /// calls the provider and writes the results. It then records completion on the queue or in the
    /// log and notifies. Most failures are caught and recorded rather than rethrown; an abort of a
    /// queued job is reported as aborted instead of as an error.
    /// </summary>
    public virtual async Task Translate(
        ContractRow sourceItem,
        ContractRow targetItem,
        ITranslationService translationService,
        EditSession? session,
        string metadata,
        string? jobId,
        Guid? batchId = null,
        Guid? existingTranslationId = null,
        string? workerId = null,
        CancellationToken cancellationToken = default,
        TranslationRecord? claimedRow = null)
    {
        Guid? translationId = existingTranslationId;
        TranslationJobWriteResult? completion = null;
        // Queue mode needs both an existing translation id and a worker id. Only then is the queue
        // manager looked up and ownership checked through heartbeats.
        var isQueued = existingTranslationId.HasValue && !string.IsNullOrWhiteSpace(workerId);
        var queueManager = isQueued ? ServiceLocator.ServiceProvider?.GetService<TranslationQueueManager>() : null;
        var previousScope = _writeScope.Value;
        var writeScope = new TranslationWriteScope
        {
            Cancellation = cancellationToken,
            CheckOwnership = async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // In queue mode, a missing manager, a missing id or a failed heartbeat all count
                // as lost ownership.
                if (isQueued && (queueManager is null || !translationId.HasValue
                                 || !await queueManager.TouchHeartbeatAsync(translationId.Value, workerId!)))
                    throw new OperationCanceledException("Translation queue ownership was lost.");
                await ThrowIfQueuedTranslationAborted(queueManager, translationId, isQueued);
            }
        };
        _writeScope.Value = writeScope;
        List<EditFieldOperation>? announcements = null;
        // A fresh set per call, so settlement only skips fields saved by this run.
        var savedFieldKeys = new ConcurrentDictionary<string, byte>();
        _savedFieldKeys.Value = savedFieldKeys;
        try
        {
            if (!string.Equals(RequireStore(sourceItem), RequireStore(targetItem), StringComparison.Ordinal))
                throw new InvalidOperationException("Translation source and target must belong to the same store.");
            // Ownership is checked before any version is created.
            await writeScope.CheckOwnership();
            var userName = RequireWriteUserName(session);
            List<TranslationField> allItemFields;
            using (Impersonate(userName))
                allItemFields = PrepareItemsForTranslation(sourceItem, ref targetItem, session, batchId);
            // Capturing must follow preparation so the recorded coordinates and revisions are
            // those of the new versions.
            await CaptureTargetsAsync(writeScope, targetItem, allItemFields, session);
            // A non-queued run logs its own "In Progress" row here, with deadlock retry; its id
            // feeds every later log and event.
            if (!translationId.HasValue)
            {
                translationId = await _sqlRetryHelper.ExecuteWithDeadlockRetryAsync(() => _translationManager.LogTranslation(RequireStore(targetItem), targetItem.ItemId, targetItem.Locale, sourceItem.Locale,
                    "In Progress", null, null, batchId, metadata));
            }

            // As the first report for this key, or when progress is 0 after an earlier run, it
            // passes the throttle unless 200 ms have not passed; progress 0 after a previous 100
            // only goes out on timing.
            ReportProgress(targetItem, new TranslationProgress
            {
                Message = "Versions created",
                Progress = 0
            });

            ReportStart(targetItem);
            await NotifyBatchJobUpdateAsync("translation-started", batchId, translationId, null, claimedRow);

            // Statistics cover all fields, empty ones included. A queued run also persists the
            // updated metadata to its row.
            metadata = AddStatisticsToMetadata(metadata, CalculateStatistics(allItemFields));
            if (isQueued && queueManager != null && translationId.HasValue)
            {
                await queueManager.UpdateMetadataAsync(translationId.Value, workerId!, metadata);
            }

            // Fields with empty source text skip the provider. Each is written directly, with an
            // abort check before it.
            foreach (var emptyField in allItemFields.Where(field => string.IsNullOrEmpty(field.FieldValue)))
            {
                await ThrowIfQueuedTranslationAborted(queueManager, translationId, isQueued);
                await UpdateField(
                    targetItem.Locale,
                    RequireStore(targetItem),
                    new TranslatedField
                    {
                        FieldValue = emptyField.FieldValue,
                        ItemId = emptyField.ItemId,
                        FieldId = emptyField.FieldId
                    },
                    session);
            }

            var translationFields = allItemFields.Where(field => !string.IsNullOrEmpty(field.FieldValue)).ToList();
            // Announced only for fields sent to the provider. The list is settled in finally even
            // if a later step throws.
            announcements = AnnouncePendingFields(writeScope, targetItem, translationFields, session);

            // With nothing to translate, the run completes at once with a cost of 0. A queued
            // completion that returns null means ownership was lost or the job was aborted, and
            // the thrown cancellation is handled by the catch below.
            if (translationFields.Count == 0)
            {
                if (isQueued && queueManager != null)
                {
                    completion = await queueManager.MarkCompletedAsync(
                        translationId!.Value,
                        workerId!,
                        null,
                        "No translatable fields found.",
                        0m);
                    if (completion is null)
                        throw new OperationCanceledException("Translation completion was refused because queue ownership was lost or the job was aborted.");
                }
                else
                {
                    await _sqlRetryHelper.ExecuteWithDeadlockRetryAsync(() => _translationManager.LogTranslation(RequireStore(targetItem), targetItem.ItemId, targetItem.Locale, sourceItem.Locale,
                        "Completed", null, "No translatable fields found.",
                        batchId, metadata, translationId, 0));
                }

                ReportProgress(targetItem, new TranslationProgress
                {
                    Message = "No translatable fields found",
                    Progress = 100
                });

                // Only non-queued runs adjust the batch counters here.
                if (!isQueued)
                {
                    await AddBatchCountersAsync(batchId, 1, 0);
                }

                ReportFinished(targetItem);
                await NotifyBatchJobUpdateAsync("translation-finished", batchId, translationId, completion);
                await _batchNotificationManager.CheckBatchCompletion(batchId);
                return;
            }

            ReportProgress(targetItem, new TranslationProgress
            {
                Message = "Translating...",
                Progress = 0
            });

            string? lastProgressMessage = null;
            TranslationResult? translationResult;
            // Diagnostics recorded during the provider call are tied to this translation id.
            using (TranslationDiagnosticsContext.BeginScope(translationId))
            {
                translationResult = await translationService.TranslateFields(
                    translationFields,
                    targetItem.Locale,
                    sourceItem.Stub.Reference,
                    async field =>
                    {
                        await ThrowIfQueuedTranslationAborted(queueManager, translationId, isQueued);
                    },
                    progress =>
                    {
                        ReportProgress(targetItem, progress);

                        if (!string.IsNullOrWhiteSpace(progress?.Message))
                        {
                            // The last non-blank provider message becomes the completion note
                            // stored with the row.
                            lastProgressMessage = progress.Message;
                        }

                        NotifyBatchProgress(batchId, targetItem, progress.Progress, progress.Message);
                    },
                    metadata);
            }

            var translatedFields = translationResult?.Fields;
            var totalCost = translationResult?.TotalCost;

            await ThrowIfQueuedTranslationAborted(queueManager, translationId, isQueued);
            // Every provider except VersionOnlyTranslationProvider must return at least one
            // non-null field. An all-null or missing result is treated as a failure, not as a
            // successful run with nothing written.
            if (translationService is not VersionOnlyTranslationProvider
                && (translatedFields is null || !translatedFields.Any(field => field is not null)))
            {
                throw new InvalidOperationException(
                    $"{translationService.Name} translation completed without returning any translated fields.");
            }
            // The abort check runs before each field is processed, so an abort stops the remaining
            // writes of the batch.
            if (translatedFields is not null)
                await UpdateFields(
                    targetItem.Locale,
                    RequireStore(targetItem),
                    translatedFields,
                    session,
                    () => ThrowIfQueuedTranslationAborted(queueManager, translationId, isQueued));
            if (isQueued && queueManager != null)
            {
                completion = await queueManager.MarkCompletedAsync(
                    translationId!.Value,
                    workerId!,
                    null,
                    lastProgressMessage,
                    totalCost);
                // A refused completion is turned into cancellation so the catch records the
                // outcome instead of reporting success.
                if (completion is null)
                    throw new OperationCanceledException("Translation completion was refused because queue ownership was lost or the job was aborted.");
            }
            else
            {
                await _sqlRetryHelper.ExecuteWithDeadlockRetryAsync(() => _translationManager.LogTranslation(
                    RequireStore(targetItem),
                    targetItem.ItemId,
                    targetItem.Locale,
                    sourceItem.Locale,
                    "Completed",
                    null,
                    lastProgressMessage,
                    batchId,
                    metadata,
                    translationId,
                    totalCost));
            }

            if (!isQueued)
            {
                await AddBatchCountersAsync(batchId, 1, 0);
            }

            ReportFinished(targetItem);
            await NotifyBatchJobUpdateAsync("translation-finished", batchId, translationId, completion);
            await _batchNotificationManager.CheckBatchCompletion(batchId);
        }
        catch (Exception ex)
        {
            // When a version or field write has already committed, the error says so, so the error
            // recorded tells readers to reload before retrying.
            if (writeScope.CreatedVersions > 0 || writeScope.CommittedFieldWrites > 0)
                ex = new InvalidOperationException("Translation did not complete. Created versions or earlier field writes have already committed; reload before retrying.", ex);
            // An aborted queued job is reported as aborted and returns without marking an error or
            // touching counters.
            if (isQueued && queueManager != null && translationId.HasValue
                && await queueManager.IsAbortedAsync(translationId.Value))
            {
                await NotifyQueuedTranslationAborted(targetItem, session, jobId, batchId, translationId);
                await _batchNotificationManager.CheckBatchCompletion(batchId);
                return;
            }
            ReportError(targetItem, ex);

            // Queued runs mark the error on their row. Other runs log an "Error" row with the full
            // exception text under the same translation id.
            if (isQueued && queueManager != null && translationId.HasValue)
                completion = await queueManager.MarkErrorAsync(translationId.Value, workerId!, ex.ToString());
            else
                await _sqlRetryHelper.ExecuteWithDeadlockRetryAsync(() => _translationManager.LogTranslation(RequireStore(targetItem), targetItem.ItemId, targetItem.Locale, sourceItem.Locale,
                    "Error", null, ex.ToString(), batchId, metadata, translationId));
            if (!isQueued)
                await AddBatchCountersAsync(batchId, 0, 1);
            await NotifyBatchJobUpdateAsync("translation-error", batchId, translationId, completion);
            await _batchNotificationManager.CheckBatchCompletion(batchId);
        }
        finally
        {
            // Runs on every path, so pending indicators are always resolved, then the caller's
            // scope is restored.
            await SettlePendingAnnouncementsAsync(writeScope, targetItem, announcements, savedFieldKeys, session);
            _writeScope.Value = previousScope;
        }
    }

    /// <summary>
    /// Broadcasts an "edit-field" operation with status "pending" for every field about to be
    /// translated, marked as an AI user, and returns them for later settlement. An operation on a
    /// captured item points at that item's captured coordinate; otherwise it points at the page.
    /// Routing always uses the page descriptor.
    /// </summary>
    private List<EditFieldOperation> AnnouncePendingFields(
        TranslationWriteScope scope,
        ContractRow? targetItem,
        IEnumerable<TranslationField> fields,
        EditSession? session)
    {
        var announcements = new List<EditFieldOperation>();
        if (targetItem is null)
            return announcements;

        var user = new User
        {
            Name = ResolveUserName(session),
            Ai = true
        };
        var page = targetItem.ToWireDescriptor();

        foreach (var itemFields in fields.GroupBy(field => field.ItemId))
        {
            // An item id that is not a Guid gets no placement, but the Guid.Parse below would then
            // throw FormatException.
            var placement = Guid.TryParse(itemFields.Key, out var translatedItemId)
                ? AnnouncedDescriptor(scope, translatedItemId)
                : null;
            foreach (var field in itemFields)
            {
                var operation = new EditFieldOperation
                {
                    FieldId = Guid.Parse(field.FieldId),
                    ItemId = Guid.Parse(field.ItemId),
                    Value = field.FieldValue,
                    User = user,
                    Type = "edit-field",
                    ExecutionStatus = "pending",
                    MainItem = placement ?? page,
                    FieldName = field.FieldName
                };

                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                    "edit-operation",
                    operation,
                    page);
                announcements.Add(operation);
            }
        }

        return announcements;
    }

    /// <summary>
    /// Settles the pending indicators of fields that this run did not save. It groups them by item
    /// and broadcasts the frames SettledFramesAsync builds. A failure on one item is logged and
    /// does not stop the others.
    /// </summary>
    private async Task SettlePendingAnnouncementsAsync(
        TranslationWriteScope scope,
        ContractRow? targetItem,
        IEnumerable<EditFieldOperation>? announcements,
        ConcurrentDictionary<string, byte> savedFieldKeys,
        EditSession? session)
    {
        if (announcements is null || targetItem is null)
            return;

        var page = targetItem.ToWireDescriptor();
        foreach (var itemAnnouncements in announcements
                     .Where(operation => !savedFieldKeys.ContainsKey(GetSavedFieldKey(operation.ItemId, operation.FieldId)))
                     .GroupBy(operation => operation.ItemId))
        {
            try
            {
                foreach (var frame in await SettledFramesAsync(
                             scope,
                             itemAnnouncements.Key,
                             itemAnnouncements.ToList(),
                             session))
                {
                    Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("edit-operation", frame, page);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<Translator>($"Could not settle pending translation indicators for item {itemAnnouncements.Key}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Marks each announcement "completed", which mutates the passed objects. When the captured
    /// target's current editing view loads and still names the same item, store and locale, a frame
    /// carries the field's committed canonical value. Otherwise, or for a field missing from the
    /// view, a bare identity frame is sent. The version is not compared, so a newer version of the
    /// same item still supplies values.
    /// </summary>
    internal async Task<IReadOnlyList<object>> SettledFramesAsync(
        TranslationWriteScope scope,
        Guid itemId,
        IReadOnlyList<EditFieldOperation> announcements,
        EditSession? session)
    {
        var frames = new List<object>();
        if (announcements is null || announcements.Count == 0)
            return frames;

        CapturedTarget? captured = null;
        scope?.Captured.TryGetValue(itemId, out captured);
        EditingView? view = null;
        if (captured is not null)
        {
            var backend = Backend(captured.Reference.StoreId);
            if (backend is not null)
            {
                try
                {
                    Task<EditingView?> loading;
                    // Started under impersonation and awaited outside it, as in
                    // CaptureTargetsAsync.
                    using (Impersonate(ResolveWriteUserName(session)))
                        loading = backend.Editable.LoadForEditingAsync(captured.Reference);
                    view = await loading;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    view = null;
                }
                // A view of another coordinate would stamp this field's value onto the indicator
                // of whatever moved there in the meantime; the coordinate's own item frame follows.
                if (view is not null && (view.Reference.ItemId != captured.Reference.ItemId
                    || !string.Equals(view.Reference.StoreId, captured.Reference.StoreId, StringComparison.Ordinal)
                    || !string.Equals(view.Reference.Locale, captured.Reference.Locale, StringComparison.Ordinal)))
                {
                    view = null;
                }
            }
        }

        foreach (var operation in announcements)
        {
            operation.ExecutionStatus = "completed";
            if (view?.Field(operation.FieldId) is { } committed)
            {
                operation.Value = committed.CanonicalValue;
                frames.Add(operation);
            }
            else
            {
                frames.Add(((IRealtimeIdentityFrame)operation).IdentityFrame());
            }
        }

        return frames;
    }

    /// <summary>
    /// Descriptor of the captured coordinate, including its version and store. It is null when
    /// there is no scope, the id is empty or the item was never captured.
    /// </summary>
    private static ItemDescriptor? AnnouncedDescriptor(TranslationWriteScope? scope, Guid itemId)
    {
        if (scope is null || itemId == Guid.Empty || !scope.Captured.TryGetValue(itemId, out var captured))
            return null;
        var coordinate = captured.Coordinate;
        return new ItemDescriptor(coordinate.Item.ItemId, coordinate.Locale, coordinate.Version)
        {
            Database = coordinate.Item.StoreId
        };
    }

    /// <summary>
    /// Guid "N" format is 32 hex digits without hyphens, so a key is 65 characters: item, colon,
    /// field.
    /// </summary>
    private static string GetSavedFieldKey(Guid itemId, Guid fieldId) =>
        itemId.ToString("N") + ":" + fieldId.ToString("N");

    /// <summary>
    /// Validates the language pair and the per-language composition, then gathers field candidates
    /// from the source page and its datasources. It creates a target version for the target item
    /// and for each distinct datasource owner, recording each in the scope's PreparedTargets. It
    /// returns translatable, unfiltered fields built from the source's values. It must run inside
    /// Translate, because it dereferences the write scope.
    /// </summary>
    private List<TranslationField> PrepareItemsForTranslation(
        ContractRow sourceItem,
        ref ContractRow? targetItem,
        EditSession? session,
        Guid? batchId)
    {
        string? error = TranslationLanguageValidation.GetError(RequireStore(sourceItem), sourceItem.Locale, targetItem.Locale);

        if (error != null)
        {
            throw new InvalidOperationException(error);
        }

        var compositionError = targetItem is null ? null : PerLanguageCompositionError(sourceItem, targetItem);
        if (compositionError != null)
        {
            throw new InvalidOperationException(compositionError);
        }

        List<FieldCandidate> allFieldCandidates;
        try
        {
            allFieldCandidates = GetFieldCandidates(sourceItem).ToList();
        }
        finally
        {
            // Cleared even if gathering throws, so a cached composition never outlives this one
            // call.
            _validatedComposition.Value = null;
        }

        var preparedItems = new HashSet<Guid>();
        if (targetItem != null)
        {
            targetItem = PrepareTargetItem(
                sourceItem,
                targetItem,
                broadcastVersionAdded: session is not null && !batchId.HasValue,
                session);
            _writeScope.Value!.PreparedTargets[targetItem.ItemId] = targetItem;
            preparedItems.Add(targetItem.ItemId);
        }

        // Candidates are reduced to one owner row per item id. An owner whose id was already
        // prepared, such as the page when it shares the target's id, is not prepared twice.
        foreach (var rootItem in allFieldCandidates.Select(candidate => candidate.Owner)
                     .GroupBy(item => item.ItemId)
                     .Select(group => group.First()))
        {
            if (preparedItems.Add(rootItem.ItemId))
            {
                // A datasource's target is its current row in the target locale; a missing row
                // stops the run before any translation.
                var datasourceTarget = Row(
                    RequireStore(targetItem!),
                    rootItem.ItemId,
                    targetItem!.Locale,
                    null);
                if (datasourceTarget is null)
                    throw new ContentReadOnlyException("A translation datasource target cannot be read.");
                _writeScope.Value!.PreparedTargets[rootItem.ItemId]
                    = PrepareTargetItem(
                        rootItem,
                        datasourceTarget,
                        broadcastVersionAdded: session is not null && !batchId.HasValue,
                        session);
            }
        }

        // Fields come from the source rows, so their values are source text; a handler returning
        // null drops the field.
        return allFieldCandidates
            .Where(candidate => IsValidFieldForTranslation(candidate.Field)
                                && !ShouldSkipFieldForTranslation(candidate.Field))
            .Select(candidate => CreateTranslationField(candidate.Field))
            .Where(field => field is not null)
            .ToList()!;
    }

    /// <summary>
    /// Single-field form of UpdateFields, with no hook before the field.
    /// </summary>
    protected virtual Task UpdateField(string targetLanguage, string databaseName,
        TranslatedField field, EditSession? session) =>
        UpdateFields(targetLanguage, databaseName, [field], session);

    /// <summary>
    /// Writes translated fields back, item by item, under the scope's gate. Each item must have
    /// been captured, must still read at the captured version and reference, and must still have
    /// the revision stored in the scope. Any edit since capture, or since this run's previous
    /// write, therefore raises a revision conflict. Field values are computed by the
    /// highest-priority handler, and only values that differ from the current one are queued for
    /// SaveFieldValues.
    /// </summary>
    protected virtual async Task UpdateFields(string targetLanguage, string databaseName,
        IEnumerable<TranslatedField> fields, EditSession? session,
        Func<Task>? beforeFieldUpdate = null)
    {
        if (fields is null) return;
        var scope = _writeScope.Value ?? throw new ContentRevisionRequiredException();
        await scope.Gate.WaitAsync();
        try
        {
            await scope.CheckOwnership!();
            foreach (var itemFields in fields.Where(field => field is not null).GroupBy(field => field!.ItemId))
            {
            // Item ids that are not Guids are skipped without error.
            if (!Guid.TryParse(itemFields.Key, out var itemId))
                continue;
            if (!scope.Captured.TryGetValue(itemId, out var captured))
            {
                throw new ContentWriteUnavailableException("The translated item was not captured before provider execution.");
            }
            var userName = ResolveWriteUserName(session);
            ContractRow? item;
            Task<EditingView?> loading;
            EditingView? view;
            using (Impersonate(userName))
            {
                item = Row(databaseName, itemId, targetLanguage, captured.Version);
                if (item is null || item.StoreId != databaseName || item.Locale != targetLanguage
                    || item.Version != captured.Version)
                    throw new ContentReadOnlyException("The captured translation target cannot be read.");
                loading = ViewOf(item);
            }
            view = await loading;
            if (view is null || !captured.Reference.Equals(view.Reference))
                throw new ContentReadOnlyException("The captured translation target cannot be read.");
            var baseRevision = scope.Revisions[itemId];
            // A null revision here means an earlier receipt could not be reused, so no further
            // write is attempted.
            if (string.IsNullOrWhiteSpace(baseRevision))
                throw new ContentRevisionRequiredException();
            if (view.Revision is null || !string.Equals(view.Revision.Value, baseRevision, StringComparison.Ordinal))
                throw new ContentRevisionConflictException(view.Revision?.Value);
            var type = TypeOf(Backend(databaseName), view.Reference);
            // Field lookup by id; when ids repeat, the first field in the view wins.
            var fieldsById = new Dictionary<Guid, TranslationContentField>();
            foreach (var value in view.Fields)
            {
                var candidate = FieldOf(item, value, type);
                if (candidate.FieldId is { } fieldId && !fieldsById.ContainsKey(fieldId))
                    fieldsById.Add(fieldId, candidate);
            }
                var updates = new List<PendingFieldUpdate>();
            foreach (var field in itemFields)
            {
                if (beforeFieldUpdate is not null) await beforeFieldUpdate();
                // A field the provider returns must be one captured for this item and still
                // present on the target; anything else stops the item.
                if (!Guid.TryParse(field!.FieldId, out var targetFieldId)
                    || !scope.AllowedFields[itemId].Contains(targetFieldId)
                    || !fieldsById.TryGetValue(targetFieldId, out var targetField))
                {
                    throw new ContentWriteUnavailableException(
                        "The translated field was not captured before provider execution.");
                }
                // Fields that are not canonical get no handler and are skipped with a warning,
                // like fields no handler accepts.
                var fieldHandler = IsReadable(targetField)
                    ? _fieldHandlers.FirstOrDefault(candidate => candidate.CanHandle(targetField))
                    : null;
                if (fieldHandler == null)
                {
                    _traceLog.Warn<Translator>($"No handler found for field {targetField.Name} ({targetField.TypeKey}) on item {item.Place}");
                    continue;
                }

                // A provider that drops the source text still hands the handler the text captured
                // before translation.
                if (field!.SourceValue is null
                    && scope.SourceValues.TryGetValue(new KeyValuePair<Guid, Guid>(itemId, targetFieldId), out var capturedSourceValue))
                {
                    field.SourceValue = capturedSourceValue;
                }
                string? value;
                Task<string?> pending;
                using (Impersonate(RequireWriteUserName(session)))
                    pending = fieldHandler.GetTargetFieldValue(field, targetField);
                value = await pending;
                // Runs before the value is queued, so a refused value stops the write of this item
                // and every later one.
                TranslatedValueChecks.RefuseExecutable(value, targetField.Name);
                if (!string.IsNullOrEmpty(field.MarkupAdjustment))
                {
                    _traceLog?.Warn<Translator>($"The translation of {targetField.Name} on {item.Place} keeps the source's markup: {field.MarkupAdjustment}.");
                }

                // A null translated value is written only when the source was null too. For source
                // "Hi", a value of null skips the field. For source null, null is compared as
                // empty and written only if the current value is non-empty.
                if (value != null || field.FieldValue == null)
                {
                    var currentValue = targetField.CanonicalValue ?? string.Empty;
                    var translatedValue = value ?? string.Empty;
                    if (!string.Equals(currentValue, translatedValue, StringComparison.Ordinal))
                    {
                        updates.Add(new PendingFieldUpdate
                        {
                            TranslatedField = field,
                            FieldValue = value,
                            FieldName = targetField.Name
                        });
                    }
                }
            }
                // All of one item's updates are saved together after its values are computed; an
                // item with no differing values makes no write.
                await SaveFieldValues(item, updates, session);
            }
        }
        finally
        {
            scope.Gate.Release();
        }
    }

    /// <summary>
    /// Saves translated field values through the edit service.
    /// </summary>
    protected virtual async Task SaveFieldValues(
        ContractRow targetItem,
        IEnumerable<PendingFieldUpdate>? fieldUpdates,
        EditSession? session)
    {
        // Each update is sent with the revision left by the previous one. Capturing r1 and getting
        // receipt r2 means the second field is sent expecting r2.
        var updates = fieldUpdates?.ToList();
        if (updates is null || updates.Count == 0)
            return;

        var scope = _writeScope.Value ?? throw new ContentRevisionRequiredException();
        if (!scope.Captured.TryGetValue(targetItem.ItemId, out var captured))
            throw new ContentRevisionRequiredException();
        var userName = RequireWriteUserName(session);
        foreach (var update in updates)
        {
            // Ownership is rechecked before every single field write, not once per item.
            await scope.CheckOwnership!();
            var baseRevision = scope.Revisions[targetItem.ItemId];
            if (string.IsNullOrWhiteSpace(baseRevision))
                throw new ContentRevisionRequiredException();
            var operation = new EditFieldOperation
            {
                FieldId = Guid.Parse(update.TranslatedField.FieldId),
                ItemId = targetItem.ItemId,
                FieldName = update.FieldName,
                Value = update.FieldValue,
                User = new User { Name = userName, Ai = true },
                Type = "edit-field",
                MainItem = targetItem.ToWireDescriptor(),
                ExecutionUserName = userName,
                ExpectedCoordinate = captured.Coordinate,
                ExpectedRevision = baseRevision
            };

            var failure = await ExecuteFieldOperation(operation, session);
            if (!string.IsNullOrEmpty(failure))
                throw new InvalidOperationException("Could not save translated field: " + failure);
            // Recorded before the receipt check, because the write has already committed even if
            // its receipt is unusable.
            _savedFieldKeys.Value?.TryAdd(
                GetSavedFieldKey(operation.ItemId, operation.FieldId),
                0);
            var receipt = operation.ContentWriteReceipt;
            scope.CommittedFieldWrites++;
            if (!ContractHistory.IsContractRow(operation))
                _traceLog?.Warn<Translator>(
                    $"Translated field {update.FieldName ?? update.TranslatedField.FieldId} on {targetItem.ItemId.Braced()} was saved on the edit service's old route, which stores the canonical value as given.");
            // The receipt must name the captured coordinate, must not report a deletion and must
            // carry a revision. Otherwise the stored revision is nulled so that no later write can
            // proceed on a stale base.
            if (receipt is null || !captured.Coordinate.Equals(receipt.Coordinate) || receipt.Deleted
                || string.IsNullOrWhiteSpace(receipt.Revision))
            {
                scope.Revisions[targetItem.ItemId] = null;
                throw new ContentWriteUnavailableException(
                    "Translation write committed without a reusable revision; reload before continuing.");
            }
            scope.Revisions[targetItem.ItemId] = receipt.Revision;
        }
    }

    /// <summary>
    /// Executes a field write used for translation output through the edit service.
    /// </summary>
    protected virtual Task<string?> ExecuteFieldOperation(EditFieldOperation operation, EditSession? session) =>
        _editService.Execute(operation, session, checkSecurity: false, revision: true);

    /// <summary>
    /// Same field selection as PrepareItemsForTranslation, but with no validation and no version
    /// creation; it reads the rows as they currently are.
    /// </summary>
    protected virtual List<TranslationField> CollectAllFieldsForTranslation(ContractRow rootItem)
    {
        return GetFieldCandidates(rootItem)
            .Where(candidate => IsValidFieldForTranslation(candidate.Field)
                                && !ShouldSkipFieldForTranslation(candidate.Field))
            .Select(candidate => CreateTranslationField(candidate.Field))
            .Where(field => field is not null)
            .ToList()!;
    }

    /// <summary>
    /// Translatable fields of the page and its datasources. The filters that
    /// ShouldSkipFieldForTranslation applies are not consulted.
    /// </summary>
    public IEnumerable<TranslationContentField> GetFieldsForTranslation(ContractRow pageItem)
    {
        return GetFieldCandidates(pageItem)
            .Select(candidate => candidate.Field)
            .Where(IsValidFieldForTranslation);
    }

    /// <summary>
    /// Page fields come first, then each datasource's fields, each tagged with the row it came from
    /// so owners can be prepared separately.
    /// </summary>
    private IEnumerable<FieldCandidate> GetFieldCandidates(ContractRow pageItem)
    {
        if (pageItem is null)
            return Enumerable.Empty<FieldCandidate>();

        var candidates = new List<FieldCandidate>();
        candidates.AddRange(FieldsOf(pageItem).Select(field => new FieldCandidate(pageItem, field)));

        foreach (var datasource in GetComponentContentItems(pageItem))
        {
            candidates.AddRange(FieldsOf(datasource).Select(field => new FieldCandidate(datasource, field)));
        }

        return candidates;
    }

    /// <summary>
    /// Stores with a layout extension are read through renderings; others through the store's
    /// composition.
    /// </summary>
    protected virtual IEnumerable<ContractRow> GetComponentContentItems(ContractRow pageItem)
    {
        return LayoutsOf(pageItem?.StoreId) is null
            ? GetDatasourceItemsFromComposition(pageItem)
            : GetDatasourceItemsFromRenderings(pageItem);
    }

    /// <summary>
    /// Refuses a shared page whose composition puts other components than the source's already in the target language (the language keeps
    /// its own), or whose composition cannot be read in full, before anything is translated. A translation only writes text into the
    /// places with the same content in both languages, so components that exist in one language alone are left out, and would stay in the
    /// source language; and an unreadable placement would be translated in the wrong language. Returns null when the page is not
    /// per-language, or when they match.
    /// </summary>
    protected virtual string? PerLanguageCompositionError(ContractRow sourceItem, ContractRow targetItem)
    {
        if (sourceItem is null || targetItem is null || LayoutsOf(sourceItem.StoreId) != null)
            // No layouts means the page keeps its datasources in a per language composition; other versions of the same composition can be
            // replaced components rather than the same ones in each language.
            return null;

        var store = RequireStore(sourceItem);
        // A store with no composition contract is not checked.
        var composition = Backend(store)?.Composition;
        if (composition is null) return null;
        // Cleared up front so a failed or skipped check leaves no composition for the next gather.
        _validatedComposition.Value = null;
        CompositionView? source, target;
        try
        {
            source = composition.LoadCompositionAsync(sourceItem.Stub.Reference).GetAwaiter().GetResult();
            // Only a page with at least one slot whose IsShared is false is checked; null IsShared
            // does not count.
            if (source is null || !source.Slots.Any(slot => slot.IsShared == false))
                return null;
            target = composition.LoadCompositionAsync(targetItem.Stub.Reference).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return $"This page keeps its components per language, and its composition could not be read in full ({ex.Message}), so it was not translated.";
        }
        if (target is null)
            return $"This page keeps its components per language, and its composition in {targetItem.Locale} could not be read, so it was not translated.";
        // A component without readable content in any slot of either language stops the
        // translation.
        foreach (var slot in source.Slots.Concat(target.Slots))
        {
            if (slot.Components.Any(component => component.DataSource is null))
                return $"This page keeps its components per language, and '{slot.DisplayName}' holds a component whose content could not be read, so it was not translated.";
        }
        foreach (var slot in source.Slots.Where(slot => slot.IsShared == false))
        {
            var placed = target.Slot(slot.Key);
            var sourceSources = slot.Components.Select(component => component.DataSource?.ItemId).ToList();
            var targetSources = placed?.Components.Select(component => component.DataSource?.ItemId).ToList();
            // Datasource ids must match in order. Source [A, B] against target [B, A] is refused,
            // and so is a slot missing in the target.
            if (targetSources is null || !sourceSources.SequenceEqual(targetSources))
                return $"This page keeps its components per language, and {targetItem.Locale} places other components than {sourceItem.Locale} in '{slot.DisplayName}'. A translation writes the text into the same components, so it was not translated; translate the components each language places instead.";
        }
        // Cached only after every check passes.
        _validatedComposition.Value = source;
        return null;
    }

    protected virtual IEnumerable<ContractRow> GetDatasourceItemsFromComposition(ContractRow pageItem)
    {
        var datasources = new List<ContractRow>();
        if (pageItem is null)
            return datasources;

        try
        {
            // A page keeps its renderings in its own store's composition; another store's
            // placement of the same ids is not this page's rendering.
            var store = RequireStore(pageItem);
            var composition = Backend(store)?.Composition;
            if (composition is null)
                return datasources;

            // Reuses the validated composition when it belongs to the same item id; otherwise the
            // page's composition is loaded.
            var composed = _validatedComposition.Value is var validated
                && validated?.Reference.ItemId == pageItem.ItemId
                    ? validated
                    : composition.LoadCompositionAsync(pageItem.Stub.Reference).GetAwaiter().GetResult();
            if (composed is null)
                return datasources;

            foreach (var placement in composed.Placements)
            {
                var content = placement.DataSource;
                // The page itself, datasources in other stores and repeated datasources are
                // skipped. Each kept datasource is read at its current version in the page's
                // locale.
                if (content is not null && content.ItemId != pageItem.ItemId
                    && string.Equals(content.StoreId, store, StringComparison.Ordinal)
                    && datasources.All(existing => existing.ItemId != content.ItemId))
                {
                    var datasource = Row(store, content.ItemId, pageItem.Locale, null);
                    if (datasource is not null)
                        datasources.Add(datasource);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _traceLog?.Warn<Translator>($"Error getting the component content of the composition of item {pageItem.ItemId.Braced()}: {ex.Message}");
        }

        return datasources;
    }

    protected virtual IEnumerable<ContractRow> GetDatasourceItemsFromRenderings(ContractRow pageItem)
    {
        var datasources = new List<ContractRow>();

        try
        {
            foreach (var rendering in GetRenderingsFromItem(pageItem))
            {
                var datasource = GetDataSourceItem(rendering, pageItem);
                // Datasources repeated across renderings are kept once, by item id.
                if (datasource != null && datasources.All(existing => existing.ItemId != datasource.ItemId))
                {
                    datasources.Add(datasource);
                }
            }
        }
        catch (Exception ex)
        {
            _traceLog.Warn<Translator>($"Error getting datasource items from renderings for item {(pageItem != null ? pageItem.ItemId.Braced() : "null")}: {ex.Message}");
        }

        return datasources;
    }

    /// <summary>
    /// All renderings of an item, whether set on a device or in the shared layout.
    /// </summary>
    protected virtual IEnumerable<RenderingLayout> GetRenderingsFromItem(ContractRow item)
    {
        var layouts = LayoutsOf(item?.StoreId);
        // Without a layout extension there are no renderings.
        if (layouts is null) return [];

        var result = new List<RenderingLayout>();
        // Device renderings are listed first, then shared ones. Each kind uses the store's default
        // device when one is declared, otherwise its first device.
        foreach (var kind in new[] { LayoutKind.Device, LayoutKind.Shared })
        {
            var layout = layouts.LayoutOf(item.Stub.Reference, kind);
            var defaultDevice = layouts.DefaultDeviceId();
            var device = defaultDevice is { } deviceId
                ? layout?.GetDevice(deviceId)
                : layout?.Devices.FirstOrDefault();
            if (device is not null)
                result.AddRange(device.Renderings);
        }

        return result;
    }

    /// <summary>
    /// Resolves the datasource item a rendering points to, through the item it belongs to so relative references (for example "local:" ids)
    /// can be resolved.
    /// </summary>
    protected virtual ContractRow? GetDataSourceItem(RenderingLayout rendering, ContractRow pageItem)
    {
        if (rendering?.DataSource is null)
            return null;

        // A datasource given by id is read at its current version in the page's locale.
        if (rendering.DataSource.ItemId is { } itemId)
            return Row(
                RequireStore(pageItem),
                itemId,
                pageItem.Locale,
                null);

        var path = rendering.DataSource.Raw;
        if (string.IsNullOrEmpty(path))
            return null;

        const string localPrefix = "local:";
        // A "local:" path is resolved below the page. For a page at "/home/about",
        // "local:/Data/Hero" resolves "/home/about/Data/Hero"; an empty remainder yields null.
        if (path.StartsWith(localPrefix, StringComparison.Ordinal))
        {
            var subPath = path.Substring(localPrefix.Length);
            if (!string.IsNullOrWhiteSpace(subPath))
            {
                return RowAtPlace(RequireStore(pageItem), pageItem.Place + subPath, pageItem.Locale);
            }

            return null;
        }

        // Any other raw value is resolved as a place in the page's store.
        return RowAtPlace(RequireStore(pageItem), path, pageItem.Locale);
    }

    /// <summary>
    /// A field counts as translatable when it is canonical and at least one handler accepts it.
    /// </summary>
    protected bool IsValidFieldForTranslation(TranslationContentField field)
    {
        return IsReadable(field) && _fieldHandlers.Any(handler => handler.CanHandle(field));
    }

    /// <summary>
    /// Uses the highest-priority accepting handler; null when none accepts.
    /// </summary>
    protected TranslationField? CreateTranslationField(TranslationContentField field)
    {
        var handler = _fieldHandlers.FirstOrDefault(candidate => candidate.CanHandle(field));
        return handler?.CreateTranslationField(field);
    }

    protected virtual bool ShouldSkipFieldForTranslation(TranslationContentField field)
    {
        // Any single filter returning true skips the field.
        return field != null && _fieldFilters.Any(filter => filter.ShouldSkipField(field));
    }

    public virtual string GetSourceLanguage(string language, ContentItemDescriptor contextItem) => "en";

    public virtual string GetSourceLanguage(string language, ContentRef? contextItem) => "en";

    /// <summary>
    /// Only canonical fields are read or written by translation.
    /// </summary>
    private static bool IsReadable(TranslationContentField? field) => field is { IsCanonical: true };

    /// <summary>
    /// Injected stores are preferred over ContractRowReads.Stores; either is passed through
    /// PersonReadRoute.InScope.
    /// </summary>
    private IContentStores? Stores => PersonReadRoute.InScope(_contentStores ?? ContractRowReads.Stores);

    /// <summary>
    /// Blank store names and resolution failures both give null, which callers treat as a store
    /// without the needed contract.
    /// </summary>
    private ContentBackend? Backend(string store)
    {
        if (string.IsNullOrWhiteSpace(store))
            return null;
        try
        {
            return Stores?.Resolve(store);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The layout extension of a store, for the renderings of its per-language layouts.
    /// </summary>
    private ILayoutExtension? LayoutsOf(string store) =>
        string.IsNullOrWhiteSpace(store) ? null : _extensions?.Of<ILayoutExtension>(store);

    /// <summary>
    /// The first declared store with an ordinally equal id; failures give null, which
    /// PrepareTargetItem treats as not writable.
    /// </summary>
    private ContentStore? StoreDeclared(string store)
    {
        try
        {
            return Stores?.Stores?.FirstOrDefault(candidate => string.Equals(
                candidate.Id, store, StringComparison.Ordinal));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A whole-item read at a store item; passing the row's own persisted coordinate is demanded for a
    /// moving one, so a write lands on the coordinate the row describes rather than the one the store
    /// has just moved a moving version to.
    /// </summary>
    private ContractRow? Row(
        string store,
        Guid id,
        string locale,
        int? version = null)
    {
        var backend = Backend(store);
        // Stores without browsing, empty ids and blank locales give null rather than throwing.
        if (backend?.Browse is null || id == Guid.Empty || string.IsNullOrWhiteSpace(locale))
            return null;

        try
        {
            // A positive version selects that persisted version; null, 0 or negative selects the
            // current one.
            var selector = version is > 0 ? backend.Editable.SelectorForPersistedVersion(version.Value) : VersionSelector.Current;
            return RowAt(backend, new ContentRef(store, id, locale, selector));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private ContractRow? RowAtPlace(string store, string place, string locale)
    {
        var backend = Backend(store);
        if (backend?.Browse is null || string.IsNullOrWhiteSpace(place))
            return null;
        try
        {
            var reference = backend.Browse.Resolve(store, place, locale);
            return reference is null ? null : RowAt(backend, reference);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Rows are only built for fixed versions. A moving version gives null, so every row carries a
    /// concrete persisted version number.
    /// </summary>
    private static ContractRow? RowAt(ContentBackend backend, ContentRef reference)
    {
        var stub = backend.Browse!.Describe(reference);
        if (stub is null || stub.Reference.Version.IsMoving)
            return null;
        return new ContractRow(stub, backend.Editable.PersistedVersionOf(stub.Reference.Version));
    }

    /// <summary>
    /// Not awaited here; callers start it under impersonation and await it afterwards.
    /// </summary>
    private Task<EditingView?> ViewOf(ContractRow item)
    {
        var backend = Backend(item.StoreId);
        return backend is null ? Task.FromResult<EditingView?>(null)
            : backend.Editable.LoadForEditingAsync(item.Stub.Reference);
    }

    /// <summary>
    /// Loads the editing view synchronously; an unknown store or a missing view yields no fields.
    /// </summary>
    private IReadOnlyList<TranslationContentField> FieldsOf(ContractRow item)
    {
        var backend = Backend(item.StoreId);
        if (backend is null)
            return [];
        var view = backend.Editable.LoadForEditingAsync(item.Stub.Reference).GetAwaiter().GetResult();
        if (view is null)
            return [];
        var type = TypeOf(backend, view.Reference);
        return view.Fields.Select(value => FieldOf(item, value, type)).ToList();
    }

    /// <summary>
    /// Listed in native order. A failure yields null, which callers report as the store lacking a
    /// whole-item field list.
    /// </summary>
    private static IReadOnlyList<FieldValue>? NativeListing(ContentBackend backend,
        ContentRef reference, ContentFieldInheritance inheritance)
    {
        try
        {
            return backend.Browse?.FieldsOf(reference,
                new ContentFieldListing(inheritance, ContentFieldOrder.Native, true));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// When names repeat, the first value wins.
    /// </summary>
    private static Dictionary<string, FieldValue> ByName(IEnumerable<FieldValue> values)
    {
        var result = new Dictionary<string, FieldValue>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (!result.ContainsKey(value.Name))
                result.Add(value.Name, value);
        }
        return result;
    }

    /// <summary>
    /// Null when there is no backend or type contract, or on failure; FieldOf then builds fields
    /// without definitions.
    /// </summary>
    private static ContentTypeView? TypeOf(ContentBackend? backend, ContentRef reference)
    {
        try
        {
            return backend?.Types?.DescribeTypeOf(reference);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static TranslationContentField FieldOf(ContractRow owner, FieldValue value,
        ContentTypeView? type)
    {
        // A value with an id is looked up by id and falls back to its name when that misses; a
        // value without an id is looked up by name.
        var definition = value.FieldId is { } fieldId ? type?.Field(fieldId) : type?.Field(value.Name);
        definition ??= type?.Field(value.Name);
        return new TranslationContentField(owner.Stub.Reference, value, definition,
            owner.Name, owner.Place, owner.Version);
    }

    private static ContentEditCoordinate CoordinateOf(ContractRow row) =>
        new(new ContentItemAddress(RequireStore(row), row.ItemId), row.Locale, row.Version);

    /// <summary>
    /// Null for blank names, a missing resolver, unknown accounts or resolver failures.
    /// </summary>
    private ContentSubject? DescribeExistingAccount(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName) || _subjects is null)
            return null;
        try
        {
            return _subjects.Exists(userName) ? _subjects.Describe(userName) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string RequireStore(ContractRow? item) => RequireStore(item?.StoreId);

    /// <summary>
    /// Every coordinate built here needs a store, so a blank one fails fast.
    /// </summary>
    private static string RequireStore(string? store) =>
        string.IsNullOrWhiteSpace(store)
            ? throw new InvalidOperationException("The translation target has no declared store.")
            : store!;
    /// <summary>
    /// Returns null, meaning no impersonation, when the name is blank, either service is missing or
    /// the subject cannot be described. A using block over null is a no-op.
    /// </summary>
    private IDisposable? Impersonate(string? userName)
    {
        if (string.IsNullOrWhiteSpace(userName) || _subjects is null || _actingContext is null)
            return null;
        var subject = _subjects.Describe(userName);
        return subject is null ? null : _actingContext.Impersonate(subject);
    }

    private static string RequireWriteUserName(EditSession? session) =>
        ResolveWriteUserName(session)
        ?? throw new ContentReadOnlyException("Translation requires its initiating user; system fallback is not permitted.");

    /// <summary>
    /// Display name only: it falls back to the anonymous account rather than failing.
    /// </summary>
    private static string ResolveUserName(EditSession? session)
    {
        var user = session?.User;
        return user?.Name ?? session?.AccountName ?? AccountNames.Anonymous;
    }

    /// <summary>
    /// The account name wins unless it is anonymous or blank; then the user's name is used. An
    /// anonymous AccountName with User.Name "editor" gives "editor". Both anonymous gives null,
    /// which RequireWriteUserName turns into a refusal.
    /// </summary>
    protected static string? ResolveWriteUserName(EditSession? session)
    {
        if (session is null)
            return null;

        var account = session.AccountName;
        if (!IsAnonymous(account))
            return account;

        var user = session.User;
        if (IsAnonymous(user?.Name))
            return null;

        // user is non-null here, because IsAnonymous(null) is true and would have returned above.
        return user.Name;
    }

    /// <summary>
    /// Blank names count as anonymous as well as names AccountNames recognizes.
    /// </summary>
    protected static bool IsAnonymous(string? userName) =>
        string.IsNullOrWhiteSpace(userName) || AccountNames.IsAnonymous(userName!);

    /// <summary>
    /// Queries the queue only for queued runs with an id; otherwise it returns without effect.
    /// </summary>
    private static async Task ThrowIfQueuedTranslationAborted(
        TranslationQueueManager? queue, Guid? id, bool queued)
    {
        if (queued && queue is not null && id.HasValue
            && await queue.IsAbortedAsync(id.Value))
        {
            throw new OperationCanceledException("Translation job was aborted.");
        }
    }

    private static Task<bool> IsQueuedTranslationAborted(
        TranslationQueueManager? queue, Guid? id, bool queued) =>
        queued && queue is not null && id.HasValue
            ? queue.IsAbortedAsync(id.Value)
            : Task.FromResult(false);

    private async Task NotifyQueuedTranslationAborted(
        ContractRow? item,
        EditSession? session,
        string? jobId,
        Guid? batchId,
        Guid? translationId)
    {
        // The "Aborted" report carries progress 100, so it always passes the progress throttle.
        if (item is null) return;
        ReportProgress(item, new TranslationProgress { Message = "Aborted", Progress = 100 });
        await NotifyBatchJobUpdateAsync("translation-aborted", batchId, translationId, null);
    }

    /// <summary>
    /// Sent to users on the page with both the full exception text and its message.
    /// </summary>
    private static void ReportError(ContractRow? item, Exception ex)
    {
        var page = item.ToWireDescriptor();
        Websockets.BroadcastMessageToUsersOnPage(new Message
        {
            Type = "translation-error",
            Payload = new TranslationErrorPayload
            {
                Store = RequireStore(item),
                ItemId = item!.ItemId,
                Language = item.Locale,
                Error = ex.ToString(),
                Message = ex.Message
            }
        }, page);
    }

    private static bool ReportFinished(ContractRow? item)
    {
        var page = item.ToWireDescriptor();
        return Websockets.BroadcastMessageToUsersOnPage(new Message
        {
            Type = "translation-finished",
            Payload = new TranslationStatusPayload
            {
                Store = RequireStore(item),
                ItemId = item!.ItemId,
                Language = item.Locale
            }
        }, page);
    }

    private static bool ReportStart(ContractRow? item)
    {
        var page = item.ToWireDescriptor();
        return Websockets.BroadcastMessageToUsersOnPage(new Message
        {
            Type = "translation-started",
            Payload = new TranslationStatusPayload
            {
                Store = RequireStore(item),
                ItemId = item!.ItemId,
                Language = item.Locale
            }
        }, page);
    }

    /// <summary>
    /// Throttled per store, item and locale. A report is sent when 200 ms have passed, when
    /// progress rose by at least 12 points, on the first report, or at 99.9 or more. After 10 sent
    /// at 0 ms, 15 at 50 ms is dropped, 22 at 80 ms is sent (delta 12), and 30 at 300 ms is sent.
    /// </summary>
    protected virtual void ReportProgress(ContractRow? item, TranslationProgress progress)
    {
        var now = DateTime.UtcNow;
        var key = RequireStore(item) + "|" + item.ItemId + "|" + item.Locale;
        var state = _progress.GetOrAdd(key, _ => new ProgressState { LastTime = DateTime.MinValue, LastProgress = -1 });

        const int minIntervalMs = 200;
        const double minDelta = 12d;

        var isFirst = state.LastProgress < 0;
        var isCompleted = progress.Progress >= 99.9;

        // A dropped report leaves the state unchanged, so the next delta is measured from the last
        // value actually sent.
        if (!((now - state.LastTime).TotalMilliseconds >= minIntervalMs ||
            progress.Progress - state.LastProgress >= minDelta ||
            isFirst ||
            isCompleted))
            return;

        state.LastTime = now;
        state.LastProgress = progress.Progress;
        _progress[key] = state;

        var page = item.ToWireDescriptor();
        Websockets.BroadcastMessageToUsersOnPage(new Message
        {
            Type = "translation-progress",
            Payload = new TranslationStatusPayload
            {
                Store = RequireStore(item),
                ItemId = item.ItemId,
                Language = item.Locale,
                Progress = progress.Progress,
                Message = progress.Message
            }
        }, page);
    }

    /// <summary>
    /// Does nothing without a batch. The job comes from the explicit row, else the write result,
    /// else is read by id; the batch comes from the write result or is read. Read failures are
    /// logged and the event is still sent with what was found.
    /// </summary>
    private async Task NotifyBatchJobUpdateAsync(
        string type,
        Guid? batchId,
        Guid? translationId,
        TranslationJobWriteResult? written,
        TranslationRecord? job = null)
    {
        if (batchId is null)
            return;

        var payload = new BatchJobEventPayload
        {
            BatchId = batchId,
            Job = job ?? written?.Job,
            Batch = written?.Batch
        };

        try
        {
            if (payload.Job is null && translationId.HasValue)
                payload.Job = await _translationManager.GetTranslationById(translationId.Value);

            payload.Batch ??= await new TranslationBatchManager().GetBatchAsync(batchId.Value);
        }
        catch (Exception ex)
        {
            _traceLog?.Warn<Translator>($"Could not read rows for {type} in batch {batchId}: {ex.Message}");
        }

        await _batchNotificationManager.NotifyBatchUpdate(batchId, type, payload);
    }

    /// <summary>
    /// Sends a provider progress update as a batch event carrying the store, item, locale, progress
    /// and message.
    /// </summary>
    private Task NotifyBatchProgress(Guid? batchId, ContractRow item, double? progress, string? message)
    {
        return _batchNotificationManager.NotifyBatchUpdate(batchId, "translation-progress", new BatchProgressPayload
        {
            BatchId = batchId,
            Store = RequireStore(item),
            ItemId = item!.ItemId,
            Language = item.Locale,
            Progress = progress,
            Message = message
        });
    }

    private static Task AddBatchCountersAsync(Guid? batchId, int completedDelta, int errorDelta)
    {
        // Runs outside a batch have no counters to adjust.
        if (!batchId.HasValue)
            return Task.CompletedTask;

        var batchManager = new TranslationBatchManager();
        return batchManager.UpdateBatchCountersAsync(batchId.Value, completedDelta, errorDelta);
    }

    /// <summary>
    /// For source values "Hello", "" and null, this gives FieldCount 3, NonEmptyFieldCount 1,
    /// EmptyFieldCount 2 and SourceCharacterCount 5.
    /// </summary>
    private static TranslationStatistics CalculateStatistics(IReadOnlyCollection<TranslationField>? fields)
    {
        var actualFields = fields ?? Array.Empty<TranslationField>();
        var nonEmptyFields = actualFields.Count(field => !string.IsNullOrEmpty(field?.FieldValue));

        return new TranslationStatistics
        {
            FieldCount = actualFields.Count,
            NonEmptyFieldCount = nonEmptyFields,
            EmptyFieldCount = actualFields.Count - nonEmptyFields,
            SourceCharacterCount = actualFields.Sum(field => field?.FieldValue?.Length ?? 0)
        };
    }

    private static string AddStatisticsToMetadata(string? metadata, TranslationStatistics statistics)
    {
        // Existing metadata is kept. Blank metadata becomes {"statistics":…}, and a JSON object
        // gains or replaces "statistics". Another JSON token such as [1,2] is nested under
        // "originalMetadata", and text that is not JSON is stored there as a string. The result is
        // written without indentation.
        var metadataObject = JObject.FromObject(statistics);

        JObject metadataContainer;
        if (string.IsNullOrWhiteSpace(metadata))
        {
            metadataContainer = new JObject();
        }
        else
        {
            try
            {
                var existingToken = JToken.Parse(metadata);
                metadataContainer = existingToken as JObject ?? new JObject
                {
                    ["originalMetadata"] = existingToken
                };
            }
            catch (JsonException)
            {
                metadataContainer = new JObject
                {
                    ["originalMetadata"] = metadata
                };
            }
        }

        metadataContainer["statistics"] = metadataObject;
        return metadataContainer.ToString(Formatting.None);
    }

    private readonly TranslationManager _translationManager;
    private readonly BatchNotificationManager _batchNotificationManager;
    private readonly ITraceLog _traceLog;
    private readonly EditService _editService;
    private readonly IContentExtensions? _extensions;
    private readonly IContentStores? _contentStores;
    private readonly IContentSubjectResolver? _subjects;
    private readonly IActingContextSwitcher? _actingContext;
    /// <summary>
    /// Sorted by descending priority in the constructor; derived classes share this order.
    /// </summary>
    protected readonly List<ITranslationFieldHandler> _fieldHandlers;
    private readonly List<ITranslationFieldFilter> _fieldFilters;
    private readonly SqlRetryHelper _sqlRetryHelper;

    /// <summary>
    /// Serialized into the metadata's "statistics" object under camelCase names.
    /// </summary>
    private sealed class TranslationStatistics
    {
        [JsonProperty("fieldCount")]
        public int FieldCount { get; set; }

        [JsonProperty("nonEmptyFieldCount")]
        public int NonEmptyFieldCount { get; set; }

        [JsonProperty("emptyFieldCount")]
        public int EmptyFieldCount { get; set; }

        [JsonProperty("sourceCharacterCount")]
        public int SourceCharacterCount { get; set; }
    }

    /// <summary>
    /// One field write queued by UpdateFields. A null FieldValue is written as null.
    /// </summary>
    protected sealed class PendingFieldUpdate
    {
        public TranslatedField TranslatedField { get; set; }
        public string? FieldValue { get; set; }
        public string FieldName { get; set; }
    }

    /// <summary>
    /// Pairs a field with the row it was read from, page or datasource, so
    /// PrepareItemsForTranslation knows which items need target versions.
    /// </summary>
    private sealed class FieldCandidate
    {
        public FieldCandidate(ContractRow owner, TranslationContentField field)
        {
            Owner = owner;
            Field = field;
        }

        public ContractRow Owner { get; }
        public TranslationContentField Field { get; }
    }
}
