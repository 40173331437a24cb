namespace Ixrovik.Localization.Translation.Models;

/// <summary>
/// Represents a translation service available for use.
/// </summary>
public class AvailableTranslationService
{
    public string? ServiceName { get; set; }
    public string? DisplayName { get; set; }
    public bool IsConfigured { get; set; }
    public string[]? SupportedLanguages { get; set; }

    /// <summary>
    /// Braced id of the provider settings item; null when the service is not configured.
    /// </summary>
    public string? SettingsItemId { get; set; }
}
