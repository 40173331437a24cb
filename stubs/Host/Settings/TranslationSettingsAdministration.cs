// Stand-in for the Ixrovik host's translation settings administration (Ixrovik.Settings): reads and saves the
// translation settings and provider settings over the settings stand-in, and converts legacy settings keys.
using Ixrovik.Ai;
using Ixrovik.Content.Contracts;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings
{
    public class TranslationSettingsRefusedException : Exception
    {
        public TranslationSettingsRefusedException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public sealed class TranslationProviderAnswer
    {
        public TranslationProviderDefinition Definition { get; set; }
        public TranslationProviderConfig Settings { get; set; }
    }

    public sealed class TranslationSettingsAnswer
    {
        public int MaxConcurrentTranslationJobs { get; set; }
        public int MaxConcurrentJobsPerBatch { get; set; }
        public List<string> ExcludedContentTypes { get; set; }
        public bool SkipSharedFieldsDuringTranslation { get; set; }
        public bool DisplayCosts { get; set; }
        public List<TranslationProviderAnswer> Providers { get; set; }
    }

    public sealed class TranslationProviderSaveRequest
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public List<string> SupportedLanguages { get; set; }
        public Dictionary<string, string> Fields { get; set; }
    }

    public sealed class TranslationSettingsSaveRequest
    {
        public int? MaxConcurrentTranslationJobs { get; set; }
        public int? MaxConcurrentJobsPerBatch { get; set; }
        public List<string> ExcludedContentTypes { get; set; }
        public bool? SkipSharedFieldsDuringTranslation { get; set; }
        public bool? DisplayCosts { get; set; }
    }

    public sealed class ContentTypeAnswer
    {
        public string Store { get; set; }
        public string ItemId { get; set; }
        public string ContentType { get; set; }
    }

    public sealed class TranslationSettingsAdministration
    {
        private readonly ITranslationConfigStore _settings;
        private readonly ITranslationProviderStore _providers;
        private readonly List<TranslationProviderDefinition> _definitions;
        private readonly IContentStores _stores;
        private readonly IAiModelStore _models;

        public TranslationSettingsAdministration(ITranslationConfigStore settings, ITranslationProviderStore providers,
            SettingsDefaultsProvider defaults, IEnumerable<TranslationProviderDefinition> definitions, IContentStores stores,
            IAiModelStore models)
        {
            _settings = settings;
            _providers = providers;
            _definitions = definitions.ToList();
            _stores = stores;
            _models = models;
        }

        private static TranslationSettingsRefusedException Refused(string code, string message) =>
            new TranslationSettingsRefusedException(code, message);

        public TranslationSettingsAnswer Read()
        {
            var config = _settings.Get();
            return new TranslationSettingsAnswer
            {
                MaxConcurrentTranslationJobs = config.MaxConcurrentTranslationJobs,
                MaxConcurrentJobsPerBatch = config.MaxConcurrentJobsPerBatch,
                ExcludedContentTypes = config.ExcludedContentTypes.ToList(),
                SkipSharedFieldsDuringTranslation = config.SkipSharedFieldsDuringTranslation,
                DisplayCosts = config.DisplayCosts,
                Providers = _definitions.Select(definition => new TranslationProviderAnswer
                {
                    Definition = definition,
                    Settings = _providers.Get(definition.Name)
                }).ToList()
            };
        }

        private TranslationProviderDefinition Definition(string serviceName) =>
            _definitions.FirstOrDefault(definition => string.Equals(definition.Name, serviceName, StringComparison.OrdinalIgnoreCase))
            ?? throw Refused("provider-unknown", "No translation provider is named '" + serviceName + "'.");

        private IEnumerable<string> Locales() =>
            _stores?.Stores.SelectMany(store => ContractStructureReads.DeclaredLocaleCodes(store.Id) ?? Array.Empty<string>())
            ?? Enumerable.Empty<string>();

        public Guid SaveProvider(TranslationProviderSaveRequest request)
        {
            var definition = Definition(request.ServiceName);
            var fields = request.Fields ?? new Dictionary<string, string>();
            foreach (var field in fields)
            {
                var declared = definition.Fields.FirstOrDefault(candidate => string.Equals(candidate.Key, field.Key, StringComparison.OrdinalIgnoreCase))
                    ?? throw Refused("provider-field-not-storable", "The provider '" + definition.Name + "' has no settings field '" + field.Key + "'.");
                if (declared.Type == TranslationProviderFieldType.Model && !string.IsNullOrWhiteSpace(field.Value)
                    && !(Guid.TryParse(field.Value, out var modelId) && _models.GetAll().Any(model => model.Id == modelId)))
                    throw Refused("provider-model-unknown", "No AI model has the id '" + field.Value + "'.");
            }

            var languages = (request.SupportedLanguages ?? new List<string>()).Where(language => !string.IsNullOrWhiteSpace(language)).ToList();
            var unknown = languages.FirstOrDefault(language => !Locales().Contains(language, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                throw Refused("provider-language-unknown", "No content store declares the language '" + unknown + "'.");

            var existing = _providers.Get(definition.Name);
            var config = new TranslationProviderConfig
            {
                Id = existing?.Id ?? Guid.NewGuid(),
                Key = definition.Name,
                DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? definition.Name : request.DisplayName,
                SupportedLanguages = languages,
                Fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase)
            };
            _providers.Save(config);
            return config.Id.Value;
        }

        public void DeleteProvider(string serviceName)
        {
            var definition = Definition(serviceName);
            if (_providers.Get(definition.Name) == null)
                throw Refused("provider-not-configured", "The provider '" + definition.Name + "' has no settings.");
            _providers.Delete(definition.Name);
        }

        public void SaveSettings(TranslationSettingsSaveRequest request)
        {
            if (request.MaxConcurrentTranslationJobs < 0 || request.MaxConcurrentJobsPerBatch < 0)
                throw Refused("settings-invalid", "Concurrency limits cannot be negative.");
            var types = request.ExcludedContentTypes?.Where(type => !string.IsNullOrWhiteSpace(type)).ToList();
            var unknown = types?.FirstOrDefault(type => _stores?.Stores.Any(store => ContractTypes.IsOrInherits(store.Id, type, type)) != true);
            if (unknown != null)
                throw Refused("content-type-not-storable", "No content store has the content type '" + unknown + "'.");

            var config = _settings.Get();
            _settings.Save(new TranslationConfig
            {
                MaxConcurrentTranslationJobs = request.MaxConcurrentTranslationJobs ?? config.MaxConcurrentTranslationJobs,
                MaxConcurrentJobsPerBatch = request.MaxConcurrentJobsPerBatch ?? config.MaxConcurrentJobsPerBatch,
                ExcludedContentTypes = types ?? config.ExcludedContentTypes.ToList(),
                SkipSharedFieldsDuringTranslation = request.SkipSharedFieldsDuringTranslation ?? config.SkipSharedFieldsDuringTranslation,
                DisplayCosts = request.DisplayCosts ?? config.DisplayCosts
            });
        }

        public ContentTypeAnswer ContentTypeOf(string store, string itemId)
        {
            if (_stores?.Resolve(store) == null)
                throw Refused("store-unknown", "No content store is named '" + store + "'.");
            var stub = Guid.TryParse(itemId?.Trim('{', '}'), out var id) ? ContractBrowseTree.Describe(store, id) : null;
            if (stub == null)
                throw Refused("item-unknown", "The item '" + itemId + "' is not in the store '" + store + "'.");
            return new ContentTypeAnswer { Store = store, ItemId = id.ToString("D"), ContentType = stub.Schema.TypeKey };
        }
    }
}

namespace Ixrovik.Settings.ItemBacked
{
    using Ixrovik.Settings.Sql;

    public sealed class TranslationSettingsKeyConversionResult
    {
        public bool Changed => ConvertedProviders > 0 || ConvertedSettings;
        public int ConvertedProviders { get; set; }
        public bool ConvertedSettings { get; set; }
        public int UnresolvedLanguages { get; set; }
    }

    /// <summary>
    /// Rewrites legacy settings documents: providers' supported languages given as language item ids become locale
    /// codes, and excluded content types given as template ids become content type keys. Ids that do not resolve stay.
    /// </summary>
    public sealed class TranslationSettingsKeyConversion
    {
        private readonly ISettingsDocumentStore _store;
        private readonly Func<Guid, string> _languageCodeOf;
        private readonly Func<Guid, string> _typeKeyOf;

        public TranslationSettingsKeyConversion(ISettingsDocumentStore store, Func<Guid, string> languageCodeOf, Func<Guid, string> typeKeyOf)
        {
            _store = store;
            _languageCodeOf = languageCodeOf;
            _typeKeyOf = typeKeyOf;
        }

        private static bool Convert(JArray values, Func<Guid, string> keyOf, ref int unresolved)
        {
            var changed = false;
            for (var i = 0; values != null && i < values.Count; i++)
            {
                if (!Guid.TryParse((string)values[i], out var id)) continue;
                var key = keyOf(id);
                if (string.IsNullOrEmpty(key))
                {
                    unresolved++;
                    continue;
                }

                values[i] = key;
                changed = true;
            }

            return changed;
        }

        public TranslationSettingsKeyConversionResult Run()
        {
            var result = new TranslationSettingsKeyConversionResult();
            var unresolved = 0;
            if (_store.Read("translation-providers") is JObject providers)
            {
                foreach (var provider in providers.Properties().Select(property => property.Value).OfType<JObject>())
                    if (Convert(provider["SupportedLanguages"] as JArray, _languageCodeOf, ref unresolved))
                        result.ConvertedProviders++;
                result.UnresolvedLanguages = unresolved;
                if (result.ConvertedProviders > 0) _store.Write("translation-providers", providers);
            }

            if (_store.Read("translation") is JObject settings)
            {
                var unresolvedTypes = 0;
                result.ConvertedSettings = Convert(settings["ExcludedContentTypes"] as JArray, _typeKeyOf, ref unresolvedTypes);
                if (result.ConvertedSettings) _store.Write("translation", settings);
            }

            return result;
        }
    }
}
