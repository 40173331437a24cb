// Stand-in for the Ixrovik host's service registration: registers the host stand-ins from one seed document
// (accounts, content stores, export exclusions, settings), as the platform does before it loads its modules.
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai;
using Ixrovik.Cluster;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Export;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Settings.Sql;
using Ixrovik.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Hosting
{
    public static class HostServices
    {
        public static IServiceCollection AddIxrovikHost(this IServiceCollection services, string seedJson, ITraceLog traceLog)
        {
            var seed = JObject.Parse(seedJson);
            var accounts = new Accounts(seed["accounts"]?.ToObject<List<Account>>() ?? new List<Account>());
            var settings = new SettingsStores(seed["settings"] as JObject);

            services.AddSingleton(traceLog);
            services.AddSingleton(accounts);
            services.AddSingleton<IContentSubjectResolver>(accounts);
            services.AddSingleton(sp => ContentRepository.FromSeed(seedJson, accounts));
            services.AddSingleton<IContentStores>(sp => sp.GetRequiredService<ContentRepository>());
            services.AddSingleton<IContentExtensions>(sp => sp.GetRequiredService<ContentRepository>());
            services.AddSingleton<IActingContextSwitcher, ActingContextSwitcher>();
            services.AddSingleton<EditSessions>();
            services.AddSingleton<EditService>();

            services.AddSingleton(settings);
            foreach (var store in new[]
                     {
                         typeof(ISettingsDocumentStore), typeof(ITranslationConfigStore), typeof(ITranslationProviderStore),
                         typeof(IAiModelStore), typeof(IAiModelResolver), typeof(IRootSettingsStore), typeof(IMcpServerStore),
                         typeof(ISearchSettingsStore), typeof(IAiProviderStore), typeof(IReviewsSettingsStore), typeof(IContentSchemaStore),
                         typeof(IWorkspaceStore), typeof(IHomeQuickActionStore), typeof(ISamplePromptStore), typeof(ITextCompletionSettingsStore)
                     })
                services.AddSingleton(store, settings);
            services.AddSingleton<SettingsCacheInvalidator>();
            services.AddSingleton<SettingsDefaultsProvider>();
            services.AddSingleton<IxrovikSettings>();

            services.AddSingleton<IAgentTriggerService, AgentTriggerService>();
            services.AddSingleton<IOperationAllowanceStore, OperationAllowanceStore>();
            services.AddSingleton<DatabaseBackedBackgroundWorkGate>();
            services.AddSingleton<IItemExportFilter>(new ExcludedPathsExportFilter(seed["exportExclusions"]?.ToObject<string[]>() ?? new string[0]));
            return services;
        }
    }
}
