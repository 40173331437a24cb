// Stand-in for the Ixrovik host's settings (Ixrovik.Settings): a settings document store with typed, cached views
// for the translation settings, translation providers, AI models and the default agent profile.
using System.Collections.Concurrent;
using System.Reflection;
using Ixrovik.Ai;
using Ixrovik.Settings.Sql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings
{
    public interface IRootSettingsStore { }
    public interface IMcpServerStore { }
    public interface ISearchSettingsStore { }
    public interface IAiProviderStore { }
    public interface IReviewsSettingsStore { }
    public interface IContentSchemaStore { }
    public interface IWorkspaceStore { }
    public interface IHomeQuickActionStore { }
    public interface ISamplePromptStore { }
    public interface ITextCompletionSettingsStore { }

    /// <summary>The platform's settings, as the services that extend them receive them.</summary>
    public class IxrovikSettings
    {
        public IxrovikSettings(ITraceLog traceLog, IRootSettingsStore rootSettings, IMcpServerStore mcpServers, ISearchSettingsStore searchSettings,
            IAiModelStore aiModels, IAiProviderStore aiProviders, IReviewsSettingsStore reviewsSettings, IContentSchemaStore contentSchemas,
            IWorkspaceStore workspaces, IHomeQuickActionStore homeQuickActions, ISamplePromptStore samplePrompts,
            ITextCompletionSettingsStore textCompletionSettings, ITranslationConfigStore translationConfig)
        {
            TraceLog = traceLog;
            AiModels = aiModels;
        }

        protected ITraceLog TraceLog { get; }
        protected IAiModelStore AiModels { get; }
    }

    public interface IAiModelStore
    {
        IReadOnlyList<AiModel> GetAll();
        AgentProfile DefaultAgentProfile();
    }

    public sealed class TranslationConfig
    {
        public int MaxConcurrentTranslationJobs { get; set; }
        public int MaxConcurrentJobsPerBatch { get; set; }
        public List<string> ExcludedContentTypes { get; set; } = new List<string>();
        public bool SkipSharedFieldsDuringTranslation { get; set; }
        public bool DisplayCosts { get; set; } = true;
    }

    public interface ITranslationConfigStore
    {
        TranslationConfig Get();
        void Save(TranslationConfig config);
    }

    public sealed class TranslationProviderConfig
    {
        public const string DisplayNameField = "Display Name";

        public Guid? Id { get; set; }
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public List<string> SupportedLanguages { get; set; } = new List<string>();
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<string> GetSupportedLanguages() => SupportedLanguages.ToList();

        /// <summary>A settings field by name; the display name is the field "Display Name".</summary>
        public string GetField(string name) =>
            string.Equals(name, DisplayNameField, StringComparison.OrdinalIgnoreCase) ? DisplayName
                : Fields.TryGetValue(name, out var value) ? value : null;

        public Guid? GetReferenceFieldId(string name) => Guid.TryParse(GetField(name), out var id) ? id : (Guid?)null;
    }

    public interface ITranslationProviderStore
    {
        TranslationProviderConfig Get(string key);
        IReadOnlyList<TranslationProviderConfig> GetAll();
        void Save(TranslationProviderConfig config);
        void Delete(string key);
    }

    /// <summary>
    /// The settings documents ("translation", "translation-providers", "ai-models", "agent-profile") and their typed
    /// views. Typed reads are cached until <see cref="SettingsCacheInvalidator"/> drops them or a typed save replaces them.
    /// </summary>
    public sealed class SettingsStores : ISettingsDocumentStore, ITranslationConfigStore, ITranslationProviderStore, IAiModelStore,
        IAiModelResolver, IRootSettingsStore, IMcpServerStore, ISearchSettingsStore, IAiProviderStore, IReviewsSettingsStore,
        IContentSchemaStore, IWorkspaceStore, IHomeQuickActionStore, ISamplePromptStore, ITextCompletionSettingsStore
    {
        private const string TranslationKey = "translation";
        private const string ProvidersKey = "translation-providers";
        private readonly ConcurrentDictionary<string, JToken> _documents = new ConcurrentDictionary<string, JToken>();
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        public SettingsStores(JObject documents)
        {
            foreach (var property in documents?.Properties() ?? Enumerable.Empty<JProperty>())
                _documents[property.Name] = property.Value.DeepClone();
        }

        public JToken Read(string key) => _documents.TryGetValue(key, out var document) ? document.DeepClone() : null;

        public void Write(string key, JToken document) => _documents[key] = document.DeepClone();

        public void InvalidateAll() => _cache.Clear();

        private T Typed<T>(string key, Func<JToken, T> read) => (T)_cache.GetOrAdd(key, _ => read(Read(key)));

        private void Replace(string key, JToken document)
        {
            Write(key, document);
            _cache.TryRemove(key, out _);
        }

        public TranslationConfig Get() => Typed(TranslationKey, document => document?.ToObject<TranslationConfig>() ?? new TranslationConfig());

        public void Save(TranslationConfig config) => Replace(TranslationKey, JObject.FromObject(config));

        private Dictionary<string, TranslationProviderConfig> Providers() =>
            Typed(ProvidersKey, document => (document as JObject ?? new JObject()).Properties().ToDictionary(
                property => property.Name,
                property =>
                {
                    var config = property.Value.ToObject<TranslationProviderConfig>();
                    config.Key = property.Name;
                    return config;
                },
                StringComparer.OrdinalIgnoreCase));

        TranslationProviderConfig ITranslationProviderStore.Get(string key) =>
            key != null && Providers().TryGetValue(key, out var config) ? config : null;

        public IReadOnlyList<TranslationProviderConfig> GetAll() => Providers().Values.ToList();

        public void Save(TranslationProviderConfig config)
        {
            var document = Read(ProvidersKey) as JObject ?? new JObject();
            document[config.Key] = JObject.FromObject(config);
            Replace(ProvidersKey, document);
        }

        public void Delete(string key)
        {
            var document = Read(ProvidersKey) as JObject ?? new JObject();
            document.Remove(document.Properties().FirstOrDefault(property => string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key);
            Replace(ProvidersKey, document);
        }

        IReadOnlyList<AiModel> IAiModelStore.GetAll() => Typed("ai-models", document => document?.ToObject<List<AiModel>>() ?? new List<AiModel>());

        public AiModel GetModel(Guid id) => ((IAiModelStore)this).GetAll().FirstOrDefault(model => model.Id == id);

        public AgentProfile DefaultAgentProfile() => Typed("agent-profile", document =>
        {
            var profile = document?.ToObject<AgentProfile>();
            if (profile != null) profile.Models = this;
            return profile;
        });
    }

    public sealed class SettingsCacheInvalidator
    {
        private readonly SettingsStores _stores;

        public SettingsCacheInvalidator(SettingsStores stores)
        {
            _stores = stores;
        }

        public void InvalidateAll() => _stores.InvalidateAll();
    }

    /// <summary>An assembly that ships settings defaults with it.</summary>
    public sealed class SettingsDefaultsContribution
    {
        public SettingsDefaultsContribution(Assembly assembly)
        {
            Assembly = assembly;
        }

        public Assembly Assembly { get; }
    }

    /// <summary>The assemblies that contributed settings defaults.</summary>
    public sealed class SettingsDefaultsProvider
    {
        public SettingsDefaultsProvider(IEnumerable<SettingsDefaultsContribution> contributions)
        {
            Contributions = contributions.ToList();
        }

        public IReadOnlyList<SettingsDefaultsContribution> Contributions { get; }
    }

    public enum TranslationProviderFieldType
    {
        Text,
        LongText,
        Model
    }

    public sealed class TranslationProviderField
    {
        public TranslationProviderField(string key, string label, TranslationProviderFieldType type, bool required, string help)
        {
            Key = key;
            Label = label;
            Type = type;
            Required = required;
            Help = help;
        }

        public string Key { get; }
        public string Label { get; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TranslationProviderFieldType Type { get; }
        public bool Required { get; }
        public string Help { get; }
    }

    public sealed class TranslationProviderDefinition
    {
        public TranslationProviderDefinition(string name, Guid settingsTemplateId, IReadOnlyList<TranslationProviderField> fields)
        {
            Name = name;
            SettingsTemplateId = settingsTemplateId;
            Fields = fields ?? Array.Empty<TranslationProviderField>();
        }

        public string Name { get; }
        public Guid SettingsTemplateId { get; }
        public IReadOnlyList<TranslationProviderField> Fields { get; }
    }
}

namespace Ixrovik.Settings.Sql
{
    using Newtonsoft.Json.Linq;

    public interface ISettingsDocumentStore
    {
        JToken Read(string key);
        void Write(string key, JToken document);
    }

    public class SettingsStoreUnavailableException : Exception
    {
        public SettingsStoreUnavailableException(string message) : base(message)
        {
        }
    }
}
