namespace Ixrovik.Localization.Translation.Models
{
    /// <summary>
    /// Returns the created Sitecore item identifier and path.
    /// </summary>
    public class ProviderCreatedResponse
    {
        /// <summary>
        /// Gets or sets the created item ID.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Gets or sets the created item path.
        /// </summary>
        public string ItemPath { get; set; }
    }
}
