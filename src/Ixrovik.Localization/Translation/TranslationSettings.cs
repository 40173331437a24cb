/*
 * Reads translation settings, serves the administrator endpoints that edit them, converts stored
 * ids at startup and opens SQL connections for the translation store. TranslationSettings reads
 * the typed translation config again on every getter call and substitutes a default where a count
 * is unset. Every controller endpoint goes through the same guard: authentication first, then the
 * administrator check, then the action, with refusal codes turned into HTTP statuses.
 * TranslationSettingsConversion runs at startup and resolves language item ids to item names and
 * template ids to content type keys through the contract layer, giving up quietly when services or
 * storage are missing. TranslationSql opens a connection and then sets the session options that
 * the store's writes need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Newtonsoft.Json;

using System.Data.SqlClient;

using Ixrovik.Content.Contracts;
using Ixrovik.Localization.Translation.Extensions;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Settings.ItemBacked;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Localization.Translation
{
    public class TranslationSettings : IxrovikSettings
    {
        public const string DefaultTranslationFolderTemplateId = "b1e40cfe-6e36-4a0e-a49e-19c10b2127b7";
        public const string DefaultTranslationProvidersTemplateId = "1e7ee67d-fab9-47c8-b159-d4002f1a84f9";

        /// <summary>
        /// Kept here because every getter below asks this store afresh, so saved changes show up on
        /// the next call.
        /// </summary>
        private readonly ITranslationConfigStore _translationConfig;

        public TranslationSettings(ITraceLog traceLog, IRootSettingsStore rootSettings, IMcpServerStore mcpServers, ISearchSettingsStore searchSettings, IAiModelStore aiModels, IAiProviderStore aiProviders, IReviewsSettingsStore reviewsSettings, IContentSchemaStore contentSchemas, IWorkspaceStore workspaces, IHomeQuickActionStore homeQuickActions, ISamplePromptStore samplePrompts, ITextCompletionSettingsStore textCompletionSettings, ITranslationConfigStore translationConfig)
            : base(traceLog, rootSettings, mcpServers, searchSettings, aiModels, aiProviders, reviewsSettings, contentSchemas, workspaces, homeQuickActions, samplePrompts, textCompletionSettings, null)
        {
            _translationConfig = translationConfig;
        }

        // Typed translation settings rows, refetched per call.
        public int GetMaxConcurrentTranslationJobs()
        {
            // A zero or negative configured value falls back to 4, so 0 gives 4 and 6 gives 6.
            var configured = _translationConfig.Get().MaxConcurrentTranslationJobs;
            return configured > 0 ? configured : 4;
        }

        public int GetMaxConcurrentJobsPerBatch()
        {
            // Unlike the job limit, an unset value here stays 0, and a negative value such as -2
            // is also turned into 0.
            var configured = _translationConfig.Get().MaxConcurrentJobsPerBatch;
            return configured > 0 ? configured : 0;
        }

        /// <summary>
        /// ToList returns a new list, so a caller that changes it does not change the configured
        /// exclusions.
        /// </summary>
        public List<string> GetExcludedContentTypes() =>
            _translationConfig.Get().ExcludedContentTypes.ToList();

        public bool GetSkipSharedFieldsDuringTranslation() =>
            _translationConfig.Get().SkipSharedFieldsDuringTranslation;

        public bool GetDisplayCosts() => _translationConfig.Get().DisplayCosts;
    }

    /// <summary>
    /// Read-only session state means these requests take no exclusive session lock, so they do not
    /// queue behind other requests of the same session.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class TranslationSettingsController : BaseController
    {
        private readonly TranslationSettingsAdministration _administration;

        public TranslationSettingsController(
            ITranslationConfigStore settings,
            ITranslationProviderStore providers,
            SettingsDefaultsProvider defaults,
            IEnumerable<ITranslationService> services,
            IContentStores stores = null,
            IAiModelStore models = null)
        {
            // A null service sequence counts as empty and null entries are dropped; each remaining
            // service is turned into a definition before the administration layer receives it.
            _administration = new TranslationSettingsAdministration(
                settings,
                providers,
                defaults,
                (services ?? Enumerable.Empty<ITranslationService>())
                    .Where(service => service != null)
                    .Select(service => service.ToDefinition()),
                stores,
                models);
        }

        [HttpGet]
        public ActionResult Index() => Run(() => _administration.Read());

        /// <summary>
        /// A body that does not bind gives a null request, and BadBody still runs the authorization
        /// checks first, so an unauthenticated caller sees 401 rather than 400.
        /// </summary>
        [HttpPost]
        public ActionResult SaveProvider([JsonModelBinder] TranslationProviderSaveRequest request) =>
            request is null ? BadBody() : Run(() => Saved(_administration.SaveProvider(request)));

        [HttpPost]
        public ActionResult DeleteProvider([JsonModelBinder] ServiceRequest request) =>
            request is null ? BadBody() : Run(() =>
            {
                _administration.DeleteProvider(request.ServiceName);

                // Guid.Empty maps to a null id in Saved, so a delete answers with no id and only
                // the refreshed settings.
                return Saved(Guid.Empty);
            });

        [HttpPost]
        public ActionResult SaveSettings([JsonModelBinder] TranslationSettingsSaveRequest request) =>
            request is null ? BadBody() : Run(() =>
            {
                _administration.SaveSettings(request);

                return Saved(Guid.Empty);
            });

        [HttpPost]
        public ActionResult ContentTypeOf([JsonModelBinder] ItemRequest request) =>
            request is null ? BadBody() : Run(() => _administration.ContentTypeOf(
                request.Store,
                request.ItemId));

        /// <summary>
        /// The id is written in the hyphenated "D" form, and Read runs after the change, so the
        /// response carries the settings as they are once the save is done.
        /// </summary>
        private TranslationSettingsSaved Saved(Guid id) => new TranslationSettingsSaved
        {
            Id = id == Guid.Empty ? null : id.ToString("D"),
            Settings = _administration.Read()
        };

        /// <summary>
        /// The order matters: 401 comes before 403, and the action never runs for a caller who is
        /// not an administrator; only refusal exceptions become error responses, and any other
        /// exception propagates.
        /// </summary>
        private ActionResult Run(Func<object> action)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!IsAmbientAdministrator())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrators only");
            }

            try
            {
                return JsonResult(action());
            }
            catch (TranslationSettingsRefusedException exception)
            {
                // The refusal code is passed through so the client can tell causes apart that
                // share one status.
                return ErrorResult(StatusOf(exception.Code), exception.Message, exception.Code);
            }
        }

        /// <summary>
        /// Runs the same guard as Run so that a malformed body is only reported to callers who
        /// could have used the endpoint.
        /// </summary>
        private ActionResult BadBody()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!IsAmbientAdministrator())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrators only");
            }

            return ErrorResult(
                HttpStatusCode.BadRequest,
                "The request has no valid JSON body.",
                "request-invalid");
        }

        /// <summary>
        /// Maps a refusal code to a status: "provider-unknown" gives 404,
        /// "content-type-not-storable" gives 409, and any other code, including null, falls to 400.
        /// </summary>
        internal static HttpStatusCode StatusOf(string code)
        {
            switch (code)
            {
                case "provider-unknown":
                case "provider-not-configured":
                    return HttpStatusCode.NotFound;

                case "provider-field-not-storable":
                case "content-type-not-storable":
                    return HttpStatusCode.Conflict;

                default:
                    return HttpStatusCode.BadRequest;
            }
        }

        [PreserveNames]
        public sealed class ServiceRequest
        {
            /// <summary>
            /// The camelCase JSON names are the wire contract the client sends, independent of the
            /// C# property names.
            /// </summary>
            [JsonProperty("serviceName")]
            public string ServiceName { get; set; }
        }

        [PreserveNames]
        public sealed class ItemRequest
        {
            // The coordinate's store identifier routes the particular store.
            [JsonProperty("store")]
            public string Store { get; set; }

            /// <summary>
            /// Carried as a string, so the administration layer receives the raw text as sent.
            /// </summary>
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
        }

        [PreserveNames]
        public sealed class TranslationSettingsSaved
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("settings")]
            public TranslationSettingsAnswer Settings { get; set; }
        }
    }

    internal static class TranslationSettingsConversion
    {
        /// <summary>
        /// Language items are always looked up in the store with this name, whatever stores the
        /// content types come from.
        /// </summary>
        private const string AuthoredStoreName = "master";

        // Startup action: converts the legacy language and template ids of the
        // translation settings to locale codes and content type keys.
        public static void Run(IServiceProvider services, ITraceLog traceLog)
        {
            try
            {
                // Without a settings document store there is nothing to convert, so the method
                // returns without logging.
                if (!(services?.GetService(typeof(ISettingsDocumentStore)) is ISettingsDocumentStore store))
                {
                    return;
                }

                // May be null; TypeKeyOf then answers null for every template id instead of
                // failing.
                var stores = services.GetService(typeof(IContentStores)) as IContentStores;
                var result = new TranslationSettingsKeyConversion(
                    store,
                    LanguageCodeOf,
                    id => TypeKeyOf(stores, id)).Run();

                // The cache is invalidated only when something was rewritten, so an unchanged boot
                // keeps cached settings.
                if (result.Changed)
                {
                    traceLog?.Info<TranslationSettings>(
                        $"Translation settings converted to locale codes and content type keys: {result.ConvertedProviders} provider(s), settings {(result.ConvertedSettings ? "converted" : "unchanged")}.");

                    // Drop any cache the typed-settings shapes still serve from.
                    (services.GetService(typeof(SettingsCacheInvalidator)) as SettingsCacheInvalidator)?.InvalidateAll();
                }

                // Unresolved language ids are left as they are; this only warns, and a later run
                // sees them again.
                if (result.UnresolvedLanguages > 0)
                {
                    traceLog?.Warn<TranslationSettings>(
                        $"{result.UnresolvedLanguages} supported language id(s) of translation providers could not be resolved yet; they are tried again on the next start.");
                }
            }
            catch (SettingsStoreUnavailableException)
            {
                // A later boot, when storage answers, retries the conversion.
            }
            catch (Exception exception)
            {
                // Any other failure is logged and swallowed so that startup continues with the
                // settings unconverted.
                traceLog?.Warn<TranslationSettings>($"Translation settings conversion skipped: {exception.Message}");
            }
        }

        // Contract-backed resolution: an absent store or item answers nothing.
        private static string LanguageCodeOf(Guid languageItemId)
        {
            // Null when no store bears that name, in which case every language id stays unresolved
            // for this run.
            var storeId = ContractBrowseTree.StoreIdNamed(AuthoredStoreName);
            // The language item's Name is taken as its locale code; a missing item also gives
            // null.
            return storeId is null
                ? null
                : ContractBrowseTree.Describe(storeId, languageItemId)?.Name;
        }

        private static string TypeKeyOf(IContentStores stores, Guid templateId)
        {
            if (stores == null)
            {
                return null;
            }

            // Stores are tried in the order IContentStores lists them, and the first non-empty key
            // wins; a null store entry passes a null store id on.
            foreach (var store in stores.Stores)
            {
                var key = ContractTypes.KeyOf(store?.Id, templateId);
                if (!string.IsNullOrEmpty(key))
                {
                    return key;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Opens SQL connections and applies the session options that the translation store's writes
    /// depend on.
    /// </summary>
    internal static class TranslationSql
    {
        // The translation store's required SET options for its filtered-index
        // and computed-column writes, established on every connection opened
        // through this helper.
        internal const string RequiredOptions =
            "SET ANSI_NULLS ON;" +
            " SET QUOTED_IDENTIFIER ON;" +
            " SET ANSI_PADDING ON;" +
            " SET ANSI_WARNINGS ON;" +
            " SET ARITHABORT ON;" +
            " SET CONCAT_NULL_YIELDS_NULL ON;" +
            " SET NUMERIC_ROUNDABORT OFF;";

        /// <summary>
        /// The caller owns the connection and must dispose of it; the SET options apply for the
        /// whole session, so later commands on this connection run with them.
        /// </summary>
        internal static async System.Threading.Tasks.Task OpenAsync(SqlConnection connection)
        {
            await connection.OpenAsync();
            // The options are sent as one batch right after opening, before the caller can issue
            // any write.
            using (var command = new SqlCommand(RequiredOptions, connection))
            {
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The synchronous counterpart, with the same order: open first, then set the options.
        /// </summary>
        internal static void Open(SqlConnection connection)
        {
            connection.Open();
            using (var command = new SqlCommand(RequiredOptions, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
