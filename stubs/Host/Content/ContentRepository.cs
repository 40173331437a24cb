// Stand-in for the Ixrovik host's content store: stores with locales and content types, items in a tree with
// per-locale versions, revisions, saves, version creation and compositions, all in memory, loaded from a seed
// document (see example/seed.json).
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Definitions;
using Ixrovik.Items;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using Ixrovik.Security;
using Ixrovik.Users;
using Newtonsoft.Json;

namespace Ixrovik.Content
{
    public sealed class ContentStore
    {
        public string Id { get; set; }
        public bool CanWrite { get; set; } = true;
        public ContentVersioning Versioning { get; set; } = ContentVersioning.Multiple;
        public List<string> Locales { get; set; } = new List<string>();
        public int SubtreeLevelCap { get; set; } = 500;
        public int SubtreeMaxItems { get; set; } = 5000;
        public bool ListsInPages { get; set; }
        public List<ContentTypeDefinition> Types { get; set; } = new List<ContentTypeDefinition>();
        public List<ContentItem> Items { get; set; } = new List<ContentItem>();
    }

    public interface IContentExtensions
    {
        T Of<T>(string store) where T : class;
    }

    /// <summary>The stores of the platform, each served through its <see cref="ContentBackend"/>.</summary>
    public sealed class ContentRepository : IContentStores, IContentExtensions
    {
        private readonly Dictionary<string, ContentBackend> _backends = new Dictionary<string, ContentBackend>(StringComparer.Ordinal);

        public ContentRepository(IEnumerable<ContentStore> stores, IContentSubjectResolver subjects)
        {
            foreach (var store in stores)
                _backends[store.Id] = new ContentBackend(store, subjects);
        }

        public static ContentRepository FromSeed(string seedJson, IContentSubjectResolver subjects) =>
            new ContentRepository(JsonConvert.DeserializeObject<Seed>(seedJson).Stores, subjects);

        private sealed class Seed
        {
            public List<ContentStore> Stores { get; set; } = new List<ContentStore>();
        }

        public IEnumerable<ContentStore> Stores => _backends.Values.Select(backend => backend.Store);

        public ContentBackend Resolve(string storeId) =>
            storeId != null && _backends.TryGetValue(storeId, out var backend) ? backend : null;

        /// <summary>This platform's stores keep compositions and register no store extensions.</summary>
        public T Of<T>(string store) where T : class => null;
    }

    /// <summary>One store's contract: browsing, editing, version creation, types, composition and access.</summary>
    public sealed class ContentBackend
    {
        private readonly IContentSubjectResolver _subjects;
        private readonly Dictionary<Guid, ContentItem> _items;

        internal ContentBackend(ContentStore store, IContentSubjectResolver subjects)
        {
            Store = store;
            _subjects = subjects;
            _items = store.Items.ToDictionary(item => item.Id);
        }

        public ContentStore Store { get; }
        public ContentBackend Browse => this;
        public ContentBackend Editable => this;
        public ContentBackend Mutations => this;
        public ContentBackend Types => this;
        public ContentBackend Composition => this;
        public ContentBackend Capabilities => this;
        public ContentBackend Access => this;
        public ContentVersioning Versioning => Store.Versioning;

        public bool Supports(ContentOperation operation) => Store.CanWrite;

        internal ContentItem Item(Guid id)
        {
            lock (_items)
                return _items.TryGetValue(id, out var item) ? item : null;
        }

        internal IReadOnlyList<Guid> ChildrenOf(Guid id)
        {
            lock (_items)
                return _items.Values.Where(item => item.Parent == id).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(item => item.Id).ToList();
        }

        internal bool Declares(string locale) =>
            !string.IsNullOrWhiteSpace(locale) && Store.Locales.Contains(locale, StringComparer.Ordinal);

        internal IReadOnlyList<int> VersionNumbersOf(Guid id, string locale)
        {
            var item = Item(id);
            if (item == null || !Declares(locale)) return null;
            lock (item)
                return Enumerable.Range(1, Versions(item, locale).Count).ToList();
        }

        internal string PlaceOf(ContentItem item)
        {
            var names = new Stack<string>();
            for (var current = item; current != null; current = current.Parent is { } parent ? Item(parent) : null)
                names.Push(current.Name);
            return "/" + string.Join("/", names);
        }

        internal ContentTypeDefinition TypeNamed(string key) =>
            Store.Types.FirstOrDefault(type => string.Equals(type.Key, key, StringComparison.Ordinal));

        internal bool IsOrInherits(string typeKey, string key)
        {
            for (var type = TypeNamed(typeKey); type != null; type = type.Base == null ? null : TypeNamed(type.Base))
                if (string.Equals(type.Key, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private IEnumerable<FieldDefinition> FieldsOfType(string typeKey)
        {
            var type = TypeNamed(typeKey);
            return type == null ? Enumerable.Empty<FieldDefinition>()
                : (type.Base == null ? Enumerable.Empty<FieldDefinition>() : FieldsOfType(type.Base)).Concat(type.Fields);
        }

        private static List<Dictionary<string, string>> Versions(ContentItem item, string locale)
        {
            if (!item.Versions.TryGetValue(locale, out var versions))
                item.Versions[locale] = versions = new List<Dictionary<string, string>>();
            return versions;
        }

        /// <summary>The version a reference names: the latest for a moving one; -1 when there is none such.</summary>
        private int NumberOf(ContentItem item, ContentRef reference)
        {
            var count = Versions(item, reference.Locale).Count;
            if (reference.IsMoving) return count;
            var number = reference.Version.Number;
            return number > count || (number == 0 && count > 0) || number < 0 ? -1 : number;
        }

        private static string RevisionOf(ContentItem item, string locale, int number) =>
            item.Revisions.TryGetValue(locale + "#" + number, out var revision) ? locale + "#" + number + "." + revision : null;

        private static string Bump(ContentItem item, string locale, int number)
        {
            var key = locale + "#" + number;
            item.Revisions[key] = (item.Revisions.TryGetValue(key, out var revision) ? revision : 0) + 1;
            return RevisionOf(item, locale, number);
        }

        private ContentRef Persisted(ContentItem item, string locale, int number) =>
            new ContentRef(Store.Id, item.Id, locale, VersionSelector.Persisted(number));

        public ContentStub Describe(ContentRef reference)
        {
            var item = reference == null || reference.StoreId != Store.Id ? null : Item(reference.ItemId);
            if (item == null || !Declares(reference.Locale)) return null;
            lock (item)
            {
                var number = NumberOf(item, reference);
                if (number < 0) return null;
                var type = TypeNamed(item.Type);
                return new ContentStub(Persisted(item, reference.Locale, number), item.Name, item.DisplayName ?? item.Name,
                    PlaceOf(item), new ContentSchema(item.Type, type?.DisplayName ?? item.Type));
            }
        }

        public ContentRef Resolve(string store, string place, string locale)
        {
            if (store != Store.Id || string.IsNullOrWhiteSpace(place) || !place.StartsWith("/")) return null;
            ContentItem current = null;
            foreach (var name in place.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                lock (_items)
                    current = _items.Values.FirstOrDefault(item => item.Parent == current?.Id
                        && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (current == null) return null;
            }

            return current == null ? null : new ContentRef(Store.Id, current.Id, locale, VersionSelector.Current);
        }

        /// <summary>
        /// The fields of a version: its own values only, or every field of its type with the value it carries
        /// (its own, the item's shared value, or the type's default).
        /// </summary>
        public IReadOnlyList<FieldValue> FieldsOf(ContentRef reference, ContentFieldListing listing)
        {
            var item = Item(reference.ItemId);
            if (item == null) return null;
            lock (item)
            {
                var number = NumberOf(item, reference);
                if (number <= 0) return number == 0 ? new List<FieldValue>() : null;
                var own = Versions(item, reference.Locale)[number - 1];
                var result = new List<FieldValue>();
                foreach (var field in FieldsOfType(item.Type))
                {
                    if (field.Kind == ContentFieldKind.Standard && !listing.IncludeStandard) continue;
                    var owned = field.Shared ? item.Shared.TryGetValue(field.Name, out var value) : own.TryGetValue(field.Name, out value);
                    if (!owned && listing.Inheritance == ContentFieldInheritance.OwnOnly) continue;
                    value = owned ? value : field.Default;
                    result.Add(new FieldValue
                    {
                        Name = field.Name,
                        FieldId = field.Id,
                        Kind = field.Kind,
                        CanonicalValue = field.Kind == ContentFieldKind.Binary ? null : value,
                        NativeValue = value,
                        ReadOnlyReason = field.ReadOnly ? "The field is maintained by the platform." : null
                    });
                }

                return result;
            }
        }

        public int PersistedVersionOf(VersionSelector selector) => selector.Number;

        public VersionSelector SelectorForPersistedVersion(int number) => VersionSelector.Persisted(number);

        /// <summary>Whether the subject (the acting one when none is given, or the platform itself) may write in this store.</summary>
        internal bool MayWrite(ContentSubject subject = null) =>
            Store.CanWrite && (subject == null && SystemContentScope.IsActive
                || (subject ?? _subjects?.Current) is { CanWrite: true } writer && !AccountNames.IsAnonymous(writer.UserName));

        public Task<EditingView> LoadForEditingAsync(ContentRef reference)
        {
            var item = reference == null ? null : Item(reference.ItemId);
            if (item == null || !Declares(reference.Locale)) return Task.FromResult<EditingView>(null);
            lock (item)
            {
                var number = NumberOf(item, reference);
                if (number < 0) return Task.FromResult<EditingView>(null);
                var persisted = Persisted(item, reference.Locale, number);
                var reason = number == 0 ? "The item has no version in " + reference.Locale + "."
                    : !Store.CanWrite ? "The store is read-only."
                    : !MayWrite() ? "You do not have write access to this item." : null;
                var revision = number == 0 ? null : RevisionOf(item, reference.Locale, number) ?? Bump(item, reference.Locale, number);
                return Task.FromResult(new EditingView
                {
                    Reference = persisted,
                    CanEdit = reason == null,
                    ReadOnlyReason = reason,
                    Revision = revision == null ? null : new RevisionToken(revision),
                    Fields = FieldsOf(persisted, new ContentFieldListing(ContentFieldInheritance.IncludeCarried, ContentFieldOrder.Native, true))
                });
            }
        }

        public Task<MutationOutcome> SaveAsync(ContentRef reference, FieldPatch patch, RevisionToken revision) =>
            Task.FromResult(Write(reference, patch.Changes, revision?.Value, out _));

        /// <summary>Writes field values by name into one version when the revision is still the one given.</summary>
        internal MutationOutcome Write(ContentRef reference, IReadOnlyDictionary<string, string> changes, string expectedRevision,
            out string newRevision)
        {
            newRevision = null;
            var item = Item(reference.ItemId);
            if (item == null || !MayWrite())
                return new MutationOutcome.Rejected { Kind = MutationOutcome.RejectionKind.PermissionDenied, Message = "The item cannot be written." };
            lock (item)
            {
                var number = NumberOf(item, reference);
                if (number <= 0)
                    return new MutationOutcome.Rejected { Message = "The item has no such version in " + reference.Locale + "." };
                var current = RevisionOf(item, reference.Locale, number) ?? Bump(item, reference.Locale, number);
                if (!string.Equals(current, expectedRevision, StringComparison.Ordinal))
                    return new MutationOutcome.Conflict { CurrentRevision = new RevisionToken(current) };
                var fields = FieldsOfType(item.Type).ToDictionary(field => field.Name);
                var unknown = changes.Keys.Where(name => !fields.ContainsKey(name) || fields[name].ReadOnly).ToList();
                if (unknown.Count > 0)
                    return new MutationOutcome.Rejected
                    {
                        Message = "Fields cannot be written.",
                        Details = unknown.Select(name => new MutationOutcome.Detail { Field = name, Message = "not a writable field of " + item.Type }).ToList()
                    };
                var own = Versions(item, reference.Locale)[number - 1];
                foreach (var change in changes)
                {
                    if (fields[change.Key].Shared) item.Shared[change.Key] = change.Value;
                    else own[change.Key] = change.Value;
                }

                newRevision = Bump(item, reference.Locale, number);
                return new MutationOutcome.Succeeded
                {
                    Receipt = new MutationOutcome.MutationReceipt
                    {
                        Touched = new[] { Persisted(item, reference.Locale, number) },
                        NewRevision = new RevisionToken(newRevision)
                    }
                };
            }
        }

        internal string FieldNameOf(Guid itemId, Guid fieldId) =>
            Item(itemId) is { } item ? FieldsOfType(item.Type).FirstOrDefault(field => field.Id == fieldId)?.Name : null;

        /// <summary>
        /// Adds a version in the creation's locale: a copy of the referenced version in its own locale, or, in another
        /// locale, a version carrying the named fields of the referenced one.
        /// </summary>
        public Task<MutationOutcome> AddVersionAsync(ContentVersionCreation creation)
        {
            var item = Item(creation.Reference.ItemId);
            if (item == null || !Declares(creation.Locale) || !MayWrite())
                return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected
                {
                    Kind = MutationOutcome.RejectionKind.PermissionDenied,
                    Message = "No version can be added to this item in " + creation.Locale + "."
                });
            int number;
            string revision;
            lock (item)
            {
                var sourceNumber = NumberOf(item, creation.Reference);
                var source = sourceNumber > 0 ? Versions(item, creation.Reference.Locale)[sourceNumber - 1] : new Dictionary<string, string>();
                var sameLocale = string.Equals(creation.Locale, creation.Reference.Locale, StringComparison.OrdinalIgnoreCase);
                var values = source.Where(pair => sameLocale || (creation.CarriedFields ?? Array.Empty<string>()).Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                var versions = Versions(item, creation.Locale);
                versions.Add(values);
                number = versions.Count;
                revision = Bump(item, creation.Locale, number);
            }

            if (!VersionAddedNotificationDisabler.IsActive)
                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("version-added",
                    new { Store = Store.Id, ItemId = item.Id, Language = creation.Locale, Version = number },
                    new ItemDescriptor(item.Id, creation.Locale, number) { Database = Store.Id });
            return Task.FromResult<MutationOutcome>(new MutationOutcome.Succeeded
            {
                Receipt = new MutationOutcome.MutationReceipt
                {
                    Touched = new[] { Persisted(item, creation.Locale, number) },
                    NewRevision = new RevisionToken(revision)
                }
            });
        }

        public ContentTypeView DescribeTypeOf(ContentRef reference)
        {
            var item = Item(reference.ItemId);
            return item == null ? null : new ContentTypeView(item.Type, FieldsOfType(item.Type).Select(field => new ContentTypeFieldView
            {
                FieldId = field.Id,
                Name = field.Name,
                TypeKey = field.Type,
                IsShared = field.Shared,
                DisplayName = field.Name,
                LookupSource = field.Source,
                NativeType = field.Type
            }).ToList());
        }

        public Task<CompositionView> LoadCompositionAsync(ContentRef reference)
        {
            var item = Item(reference.ItemId);
            return Task.FromResult(item?.Composition == null ? null : new CompositionView
            {
                Reference = reference,
                Slots = item.Composition.Select(slot => new CompositionSlot
                {
                    Key = slot.Key,
                    DisplayName = slot.DisplayName ?? slot.Key,
                    IsShared = slot.Shared,
                    Components = slot.DataSources.Select(id => new PlacedComponent
                    {
                        DataSource = Item(id) == null ? null : new ComponentContent { StoreId = Store.Id, ItemId = id }
                    }).ToList()
                }).ToList()
            });
        }

        public bool? MayWriteLocale(ContentEditCoordinate coordinate, ContentSubject subject)
        {
            if (coordinate == null || Item(coordinate.Item.ItemId) == null) return null;
            return Declares(coordinate.Locale) && MayWrite(subject);
        }
    }
}
