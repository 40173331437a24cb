// Stand-in for the Ixrovik host's static contract entry points (Ixrovik.Content.Contracts): reads, structure,
// types and access answers over the registered content stores (ContentRepository).
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Content.Contracts
{
    public static class ContractRowReads
    {
        public static IContentStores Stores => ServiceLocator.ServiceProvider?.GetService<IContentStores>();

        internal static ContentBackend Backend(string store) => string.IsNullOrWhiteSpace(store) ? null : Stores?.Resolve(store);
    }

    public static class ContractGatedReads
    {
        public static IContentStores Stores => ContractRowReads.Stores;
    }

    public static class ContractItemReads
    {
        /// <summary>The version numbers of an item in a locale; null when the store, item or locale is unknown.</summary>
        public static IReadOnlyList<int> VersionNumbersOf(string store, Guid id, string locale) =>
            ContractRowReads.Backend(store)?.VersionNumbersOf(id, locale);
    }

    public static class ContractAccess
    {
        public static IContentStores Stores => ContractRowReads.Stores;

        public static bool? MayRead(string store, Guid id, string locale) => MayReadPair(store, id, locale);

        /// <summary>Whether the subject (the acting one when none is given) may read the item in the locale.</summary>
        public static bool? MayReadPair(string store, Guid id, string locale, ContentSubject subject = null)
        {
            var backend = ContractRowReads.Backend(store);
            if (backend?.Item(id) == null) return null;
            return backend.Declares(locale) && IsPerson(subject);
        }

        public static bool? MayReadLocale(string store, string locale, ContentSubject subject = null)
        {
            var backend = ContractRowReads.Backend(store);
            return backend == null ? null : backend.Declares(locale) && IsPerson(subject);
        }

        public static bool? MayEdit(string store, Guid id, string locale, int version, ContentSubject subject = null)
        {
            var backend = ContractRowReads.Backend(store);
            var versions = backend?.VersionNumbersOf(id, locale);
            if (versions == null) return null;
            if (version > 0 && !versions.Contains(version)) return false;
            return backend.MayWrite(subject);
        }

        private static ContentSubject Subject(ContentSubject subject) =>
            subject ?? ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>()?.Current;

        private static bool IsPerson(ContentSubject subject) =>
            subject == null && SystemContentScope.IsActive || Subject(subject) is { } person && !AccountNames.IsAnonymous(person.UserName);
    }

    public static class ContractBrowseTree
    {
        public static string StoreIdNamed(string name) =>
            ContractRowReads.Stores?.Stores.FirstOrDefault(store => string.Equals(store.Id, name, StringComparison.OrdinalIgnoreCase))?.Id;

        /// <summary>An item in its store's first locale, as the tree shows it.</summary>
        public static ContentStub Describe(string store, Guid id)
        {
            var backend = ContractRowReads.Backend(store);
            var locale = backend?.Store.Locales.FirstOrDefault();
            return locale == null ? null : backend.Describe(new ContentRef(store, id, locale, VersionSelector.Current));
        }

        public static ContentEditCoordinate CoordinateAt(string store, Guid id, string locale, int version) =>
            ContractRowReads.Backend(store)?.Item(id) == null ? null
                : new ContentEditCoordinate(new ContentItemAddress(store, id), locale, version);

        public static ContentStub DescribeAt(ContentEditCoordinate coordinate) =>
            coordinate == null ? null : ContractRowReads.Backend(coordinate.Item.StoreId)?.Describe(new ContentRef(coordinate.Item.StoreId,
                coordinate.Item.ItemId, coordinate.Locale, VersionSelector.Persisted(coordinate.Version)));

        public static ContentSubtreeBudget SubtreeBudgetFor(string store)
        {
            var backend = ContractRowReads.Backend(store);
            return backend == null ? new ContentSubtreeBudget(0, 0) : new ContentSubtreeBudget(backend.Store.SubtreeLevelCap, backend.Store.SubtreeMaxItems);
        }

        /// <summary>The children of an item, at most <paramref name="levelCap"/> of them; complete when none was left out.</summary>
        public static Task<ChildRows> ChildIdsOfAsync(string store, Guid id, int levelCap)
        {
            var children = ContractRowReads.Backend(store)?.ChildrenOf(id);
            return Task.FromResult(children == null ? null
                : new ChildRows { Rows = children.Take(levelCap).ToList(), IsComplete = children.Count <= levelCap });
        }

        public static bool ListsInPages(string store) => ContractRowReads.Backend(store)?.Store.ListsInPages == true;
    }

    public static class ContractStructureReads
    {
        public static ContentStub Describe(string store, Guid id, string locale) =>
            ContractRowReads.Backend(store)?.Describe(new ContentRef(store, id, locale, VersionSelector.Current));

        public static ContentRef ResolvePath(string store, string path, string locale) =>
            ContractRowReads.Backend(store)?.Resolve(store, path, locale);

        public static ContentPathAnswer ResolvePathAnswer(string store, string path, string locale)
        {
            if (ContractRowReads.Backend(store) == null)
                return new ContentPathAnswer { Refusal = new ContentPathRefusal("The store '" + store + "' is not known.") };
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/"))
                return new ContentPathAnswer { Refusal = new ContentPathRefusal("A path starts with '/'.") };
            return new ContentPathAnswer { Reference = ResolvePath(store, path, locale) };
        }

        public static ContentPresentation PresentationOf(string store, Guid id, string locale)
        {
            var backend = ContractRowReads.Backend(store);
            var item = backend?.Item(id);
            return item == null ? null
                : new ContentPresentation { HasLayout = item.Composition != null || backend.TypeNamed(item.Type)?.HasLayout == true };
        }

        public static IReadOnlyList<string> DeclaredLocaleCodes(string store) => ContractRowReads.Backend(store)?.Store.Locales;
    }

    public static class ContractTypes
    {
        public static string KeyOf(string store, Guid templateId) =>
            ContractRowReads.Backend(store)?.Store.Types.FirstOrDefault(type => type.TemplateId == templateId)?.Key;

        public static bool IsOrInherits(string store, string typeKey, string key) =>
            ContractRowReads.Backend(store)?.IsOrInherits(typeKey, key) == true;
    }

    public static class ContractHistory
    {
        /// <summary>Whether a field write went through the contract route: a checked coordinate with its receipt.</summary>
        public static bool IsContractRow(EditFieldOperation operation) =>
            operation?.ExpectedCoordinate != null && operation.ContentWriteReceipt != null;
    }
}
