/*
 * A translation service that translates nothing. It reports 100 progress once with a fixed
 * message, then completes with an empty field list and zero cost. It uses the base provider
 * settings template and declares no settings fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Settings;

namespace Ixrovik.Localization.Translation;

public class VersionOnlyTranslationProvider : ITranslationService
{
    private static readonly Guid SettingsTemplateId = TranslationTemplates.BaseTranslationProviderId;

    public string Name => "Create Versions";

    public Guid GetSettingsTemplateId() => SettingsTemplateId;

    public Task<TranslationResult> TranslateFields(List<TranslationField> fields, string targetLanguage, Ixrovik.Content.Contracts.ContentRef contextItem, Func<TranslatedField, Task>? fieldTranslated, Action<TranslationProgress>? reportProgress, string? metadata)
    {
        reportProgress?.Invoke(new TranslationProgress { Progress = 100, Message = "Version created; no translation performed" });
        // The fields, target language, context item and metadata are ignored, and fieldTranslated
        // is never invoked.
        return Task.FromResult(new TranslationResult { Fields = new List<TranslatedField>(), TotalCost = 0 });
    }

    public IReadOnlyList<TranslationProviderField> SettingsFields { get; } = Array.Empty<TranslationProviderField>();
}
