/*
 * Maps a translation service to two outward shapes. The API model takes its display name,
 * languages and settings item id from an optional provider config, falling back to the service
 * name and empty values when none is given. The definition is built only from the service's own
 * name, settings template id and settings fields.
 */
using System.Linq;
using Ixrovik.Localization.Translation.Models;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Localization.Translation.Extensions;

public static class TranslationServiceExtensions
{
    /// <summary>
    /// Enriches api model from provider config.
    /// </summary>
    public static AvailableTranslationService ToApiModel(
        this ITranslationService service,
        TranslationProviderConfig? providerConfig)
    {
        // With a null config, IsConfigured is false, SupportedLanguages is an empty array rather
        // than null, and SettingsItemId stays null.
        return new AvailableTranslationService
        {
            ServiceName = service.Name,
            DisplayName = providerConfig != null ? providerConfig.DisplayName : service.Name,
            IsConfigured = providerConfig != null,
            SupportedLanguages = providerConfig?.GetSupportedLanguages().ToArray() ?? System.Array.Empty<string>(),
            SettingsItemId = providerConfig != null ? ContentIdFormat.Braced(providerConfig.Id.Value) : null
        };
    }

    public static TranslationProviderDefinition ToDefinition(this ITranslationService service)
    {
        return new TranslationProviderDefinition(
            service.Name,
            service.GetSettingsTemplateId(),
            service.SettingsFields);
    }
}
