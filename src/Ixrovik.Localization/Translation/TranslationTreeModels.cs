namespace Ixrovik.Localization.Translation
{
    /// <summary>
    /// One node of the proposal, as the draw returns it.
    /// </summary>
    public class TreeNodeDto
    {
        /// <summary>The owning store; travels with the node.</summary>
        public string Store { get; set; }

        /// <summary>
        /// Names are pinned to PascalCase, matching the property names.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Path")]
        public string Path { get; set; }

        [Newtonsoft.Json.JsonProperty("IsFolder")]
        public bool IsFolder { get; set; }

        [Newtonsoft.Json.JsonProperty("Icon")]
        public string Icon { get; set; }

        /// <summary>The child nodes of this node.</summary>
        [Newtonsoft.Json.JsonProperty("Children")]
        public System.Collections.Generic.List<TreeNodeDto> Children { get; set; } = new System.Collections.Generic.List<TreeNodeDto>();
    }

    /// <summary>
    /// The response of POST /translation/discover-items-tree.
    /// </summary>
    public class DiscoverItemsTreeResponse
    {
        /// <summary>
        /// One root per checked item, in the order the tree shows.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Trees")]
        public System.Collections.Generic.List<TreeNodeDto> Trees { get; set; }

        /// <summary>Every item the batch will include.</summary>
        [Newtonsoft.Json.JsonProperty("TotalIncluded")]
        public int TotalIncluded { get; set; }

        /// <summary>true for a complete tree, false for an approximation.</summary>
        [Newtonsoft.Json.JsonProperty("IsComplete")]
        public bool IsComplete { get; set; }
    }
}
