// Stand-in for the Ixrovik host's content model: the in-memory data behind the content store stand-in
// (ContentRepository), loaded from a seed document.
using Ixrovik.Content.Contracts;

namespace Ixrovik.Definitions
{
    public sealed class ContentTypeDefinition
    {
        public string Key { get; set; }
        public Guid TemplateId { get; set; }
        public string DisplayName { get; set; }
        public string Base { get; set; }
        public string Icon { get; set; }
        public bool HasLayout { get; set; }
        public List<FieldDefinition> Fields { get; set; } = new List<FieldDefinition>();
    }

    public sealed class FieldDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public ContentFieldKind Kind { get; set; } = ContentFieldKind.Text;
        public bool Shared { get; set; }
        public bool ReadOnly { get; set; }
        public string Source { get; set; }
        public string Default { get; set; }
    }
}

namespace Ixrovik.Items
{
    public sealed class ContentSlot
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public bool Shared { get; set; } = true;
        public List<Guid> DataSources { get; set; } = new List<Guid>();
    }

    public sealed class ContentItem
    {
        public Guid Id { get; set; }
        public Guid? Parent { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> Shared { get; set; } = new Dictionary<string, string>();

        /// <summary>The versions of each locale, as field values by field name; version n is at index n-1.</summary>
        public Dictionary<string, List<Dictionary<string, string>>> Versions { get; set; } =
            new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public List<ContentSlot> Composition { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, int> Revisions { get; } = new Dictionary<string, int>();
    }
}
