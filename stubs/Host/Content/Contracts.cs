// Stand-in for the Ixrovik host's content contracts (Ixrovik.Content.Contracts): the value types the
// module exchanges with a content store. The store itself is ContentRepository (Content/ContentRepository.cs).
using Ixrovik.Operations;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}

namespace Ixrovik.Content.Contracts
{
    /// <summary>A version of an item: the current (moving) one, or a persisted number.</summary>
    public sealed record VersionSelector(bool IsMoving, int Number)
    {
        public static readonly VersionSelector Current = new(true, 0);

        public static VersionSelector Persisted(int number) => new(false, number);
    }

    public sealed record ContentRef(string StoreId, Guid ItemId, string Locale, VersionSelector Version)
    {
        public bool IsMoving => Version.IsMoving;
    }

    public sealed record ContentItemAddress(string StoreId, Guid ItemId);

    public sealed record ContentEditCoordinate(ContentItemAddress Item, string Locale, int Version);

    public sealed record ContentSchema(string TypeKey, string DisplayName);

    public sealed class ContentStub
    {
        public ContentStub(ContentRef reference, string name, string displayName, string place, ContentSchema schema)
        {
            Reference = reference;
            Name = name;
            DisplayName = displayName;
            Place = place;
            Schema = schema;
        }

        public ContentRef Reference { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public string Place { get; }
        public ContentSchema Schema { get; }
    }

    /// <summary>One item version in one store, as a row of the content contract.</summary>
    public sealed class ContractRow
    {
        public ContractRow(ContentStub stub, int version)
        {
            Stub = stub ?? throw new ArgumentNullException(nameof(stub));
            Version = version;
        }

        public ContentStub Stub { get; }
        public int Version { get; }
        public string StoreId => Stub.Reference.StoreId;
        public Guid ItemId => Stub.Reference.ItemId;
        public string Locale => Stub.Reference.Locale;
        public string Name => Stub.Name;
        public string Place => Stub.Place;
    }

    public static class ContractRowExtensions
    {
        public static ItemDescriptor ToWireDescriptor(this ContractRow row) =>
            row == null ? null : new ItemDescriptor(row.ItemId, row.Locale, row.Version) { Database = row.StoreId };
    }

    /// <summary>The item a realtime message is about.</summary>
    public sealed class ItemDescriptor
    {
        public ItemDescriptor(Guid id, string language, int version)
        {
            Id = id;
            Language = language;
            Version = version;
        }

        public Guid Id { get; }
        public string Language { get; }
        public int Version { get; }
        public string Database { get; set; }
    }

    public sealed class ContentItemDescriptor
    {
        public ContentItemDescriptor(Guid id, string name, string displayName, string path, string store, string language,
            int version, Guid templateId, string templateName = null)
        {
            Id = id;
            Name = name;
            DisplayName = displayName;
            Path = path;
            Store = store;
            Language = language;
            Version = version;
            TemplateId = templateId;
            TemplateName = templateName;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public string Path { get; }
        public string Store { get; }
        public string Language { get; }
        public int Version { get; }
        public Guid TemplateId { get; }
        public string TemplateName { get; }
    }

    public sealed class ContentFieldDescriptor
    {
        public ContentFieldDescriptor(Guid id, string name, string typeKey, string value, string displayName, string source,
            ContentFieldKind kind, string nativeType)
        {
            Id = id;
            Name = name;
            TypeKey = typeKey;
            Value = value;
            DisplayName = displayName;
            Source = source;
            Kind = kind;
            NativeType = nativeType;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string TypeKey { get; }
        public string Value { get; }
        public string DisplayName { get; }
        public string Source { get; }
        public ContentFieldKind Kind { get; }
        public string NativeType { get; }
        public bool Shared { get; set; }
    }

    /// <summary>Standard fields are the store's own bookkeeping fields; the others carry content.</summary>
    public enum ContentFieldKind
    {
        Standard,
        Text,
        Markup,
        Reference,
        Binary
    }

    public static class CoveredFieldKinds
    {
        /// <summary>Kinds whose value the contract carries in canonical (string) form.</summary>
        public static bool Covers(ContentFieldKind kind) => kind != ContentFieldKind.Binary;
    }

    public sealed class FieldValue
    {
        public string Name { get; set; }
        public Guid? FieldId { get; set; }
        public ContentFieldKind Kind { get; set; }
        public string CanonicalValue { get; set; }
        public string NativeValue { get; set; }
        public string ReadOnlyReason { get; set; }
        public bool CanWrite => ReadOnlyReason == null;
    }

    public sealed class ContentTypeFieldView
    {
        public Guid? FieldId { get; set; }
        public string Name { get; set; }
        public string TypeKey { get; set; }
        public bool IsShared { get; set; }
        public string DisplayName { get; set; }
        public string LookupSource { get; set; }
        public string NativeType { get; set; }
    }

    public sealed class ContentTypeView
    {
        public ContentTypeView(string key, IReadOnlyList<ContentTypeFieldView> fields)
        {
            Key = key;
            Fields = fields;
        }

        public string Key { get; }
        public IReadOnlyList<ContentTypeFieldView> Fields { get; }

        public ContentTypeFieldView Field(Guid id) => Fields.FirstOrDefault(field => field.FieldId == id);

        public ContentTypeFieldView Field(string name) =>
            Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.Ordinal));
    }

    public sealed record RevisionToken(string Value);

    public sealed class EditingView
    {
        public ContentRef Reference { get; set; }
        public bool CanEdit { get; set; }
        public string ReadOnlyReason { get; set; }
        public RevisionToken Revision { get; set; }
        public IReadOnlyList<FieldValue> Fields { get; set; } = Array.Empty<FieldValue>();

        public FieldValue Field(Guid id) => Fields.FirstOrDefault(field => field.FieldId == id);

        public FieldValue Field(string name) =>
            Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.Ordinal));
    }

    public enum ContentFieldInheritance
    {
        OwnOnly,
        IncludeCarried
    }

    public enum ContentFieldOrder
    {
        Native
    }

    public sealed record ContentFieldListing(ContentFieldInheritance Inheritance, ContentFieldOrder Order, bool IncludeStandard);

    public enum ContentOperation
    {
        Save,
        AddVersion
    }

    public enum ContentVersioning
    {
        Single,
        Multiple
    }

    public sealed class FieldPatch
    {
        public FieldPatch(IReadOnlyDictionary<string, string> changes)
        {
            Changes = changes;
        }

        public IReadOnlyDictionary<string, string> Changes { get; }
    }

    /// <summary>A new version of an item in a locale, carrying the named fields of the referenced version.</summary>
    public sealed class ContentVersionCreation
    {
        public ContentVersionCreation(ContentRef reference, string locale, IReadOnlyList<string> carriedFields = null)
        {
            Reference = reference;
            Locale = locale;
            CarriedFields = carriedFields;
        }

        public ContentRef Reference { get; }
        public string Locale { get; }
        public IReadOnlyList<string> CarriedFields { get; }
    }

    public sealed class ContentWriteReceipt
    {
        public ContentWriteReceipt(ContentEditCoordinate coordinate, bool deleted, string revision)
        {
            Coordinate = coordinate;
            Deleted = deleted;
            Revision = revision;
        }

        public ContentEditCoordinate Coordinate { get; }
        public bool Deleted { get; }
        public string Revision { get; }
    }

    public abstract class MutationOutcome
    {
        public enum RejectionKind
        {
            Invalid,
            PermissionDenied
        }

        public sealed class MutationReceipt
        {
            public IReadOnlyList<ContentRef> Touched { get; set; } = Array.Empty<ContentRef>();
            public RevisionToken NewRevision { get; set; }
        }

        public sealed class Succeeded : MutationOutcome
        {
            public MutationReceipt Receipt { get; set; }
        }

        public sealed class Step
        {
            public string Description { get; set; }
        }

        public sealed class Partial : MutationOutcome
        {
            public IReadOnlyList<Step> Remaining { get; set; } = Array.Empty<Step>();
        }

        public sealed class Detail
        {
            public string Field { get; set; }
            public string Message { get; set; }
        }

        public sealed class Rejected : MutationOutcome
        {
            public RejectionKind Kind { get; set; }
            public string Message { get; set; }
            public IReadOnlyList<Detail> Details { get; set; } = Array.Empty<Detail>();
        }

        public sealed class Conflict : MutationOutcome
        {
            public RevisionToken CurrentRevision { get; set; }
        }
    }

    public sealed class ContentSubtreeBudget
    {
        private readonly int _maxItems;
        private int _taken;

        public ContentSubtreeBudget(int levelCap, int maxItems)
        {
            LevelCap = levelCap;
            _maxItems = maxItems;
        }

        /// <summary>The most children one listing returns.</summary>
        public int LevelCap { get; }

        public void Take(int count)
        {
            _taken += count;
            if (_taken > _maxItems)
                throw new ContentSubtreeRefusedException(
                    $"The subtree holds more than {_maxItems} items; choose a smaller part of the tree.");
        }
    }

    public sealed class ContentPathRefusal
    {
        public ContentPathRefusal(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class ContentPathAnswer
    {
        public ContentRef Reference { get; set; }
        public ContentPathRefusal Refusal { get; set; }
    }

    public sealed class ChildRows
    {
        public IReadOnlyList<Guid> Rows { get; set; }
        public bool IsComplete { get; set; }
    }

    public sealed class ContentPresentation
    {
        public bool HasLayout { get; set; }
    }

    public sealed class ContentSubject
    {
        public ContentSubject(string userName, bool isAdministrator, bool canWrite)
        {
            UserName = userName;
            IsAdministrator = isAdministrator;
            CanWrite = canWrite;
        }

        public string UserName { get; }
        public bool IsAdministrator { get; }
        public bool CanWrite { get; }

        public ActingSubject Acting() => new ActingSubject(this);
    }

    public interface IContentSubjectResolver
    {
        ContentSubject Current { get; }
        bool Exists(string userName);
        ContentSubject Describe(string userName);
    }

    public interface IContentStores
    {
        IEnumerable<ContentStore> Stores { get; }
        ContentBackend Resolve(string storeId);
    }

    public class ContentReadOnlyException : InvalidOperationException
    {
        public ContentReadOnlyException(string message) : base(message)
        {
        }
    }

    public class ContentWriteUnavailableException : InvalidOperationException
    {
        public ContentWriteUnavailableException(string message) : base(message)
        {
        }
    }

    public class ContentRevisionRequiredException : InvalidOperationException
    {
        public ContentRevisionRequiredException() : base("The write names no revision to check against.")
        {
        }
    }

    public class ContentRevisionConflictException : InvalidOperationException
    {
        public ContentRevisionConflictException(string currentRevision)
            : base("The content changed since it was read (now at revision " + (currentRevision ?? "unknown") + ").")
        {
            CurrentRevision = currentRevision;
        }

        public string CurrentRevision { get; }
    }

    public class ContentSubtreeRefusedException : InvalidOperationException
    {
        public ContentSubtreeRefusedException(string message) : base(message)
        {
        }
    }
}
