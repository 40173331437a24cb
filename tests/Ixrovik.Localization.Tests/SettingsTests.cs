/*
 * Drives TranslationSettingsController, then checks the effects through the stores,
 * TranslationSettings, TranslationJobManager and TranslationController. It also checks Init's
 * conversion of legacy ids held in stored documents. Each test that writes settings or provider
 * documents reads the original first and writes it back in finally, because later tests read the
 * same documents. Restart clears the global route table before running Init again, so the routes
 * Init maps are not added a second time.
 */
using System.Net;
using System.Web.Routing;
using Ixrovik.Localization.Translation;
using Ixrovik.Settings;
using Ixrovik.Settings.Sql;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class SettingsTests(HostFixture host)
{
    private TranslationSettingsController Controller() => host.Get<TranslationSettingsController>();

    [Fact]
    public void Index_returns_the_settings_and_the_providers_with_their_definitions()
    {
        using var admin = Seed.As(Seed.Admin);
        var settings = Seed.Answer(Controller().Index()).Json!;

        // The values from the example seed: 4 concurrent jobs overall, 2 per batch, shared fields
        // skipped, and costs displayed.
        Assert.Equal((4, 2, true, true), ((int)settings["MaxConcurrentTranslationJobs"]!, (int)settings["MaxConcurrentJobsPerBatch"]!,
            (bool)settings["SkipSharedFieldsDuringTranslation"]!, (bool)settings["DisplayCosts"]!));
        Assert.Equal(new[] { "campaign" }, settings["ExcludedContentTypes"]!.Select(type => (string)type));
        var ai = settings["Providers"]!.Single(provider => (string)provider["Definition"]!["Name"] == "AI");
        // The AI provider's definition carries its template id and its fields in the order Model,
        // System Instructions, Default Prompt. The saved settings sit beside the definition.
        Assert.Equal(TranslationTemplates.AiTranslationProviderId, (Guid)ai["Definition"]!["SettingsTemplateId"]!);
        Assert.Equal(new[] { "Model", "System Instructions", "Default Prompt" }, ai["Definition"]!["Fields"]!.Select(field => (string)field["Key"]));
        Assert.Equal("AI Translation", (string)ai["Settings"]!["DisplayName"]);
    }

    [Fact]
    public void A_saved_provider_is_offered_and_a_deleted_one_is_not()
    {
        var providers = host.Get<ITranslationProviderStore>();
        var original = providers.Get("AI");
        try
        {
            using (Seed.As(Seed.Admin))
            {
                // Saving under an existing service name updates that provider, keeping its id. The
                // answer carries the refreshed settings, and Model is given as an id string.
                var saved = Seed.Answer(Controller().SaveProvider(new TranslationProviderSaveRequest
                {
                    ServiceName = "AI",
                    DisplayName = "Machine translation",
                    SupportedLanguages = ["fr-FR"],
                    Fields = new() { ["Model"] = "40000000-0000-0000-0000-000000000001", ["Default Prompt"] = "Be brief." }
                })).Json!;
                Assert.Equal(original.Id, (Guid)saved["id"]!);
                Assert.Equal("Machine translation", (string)saved["settings"]!["Providers"]!.Single(p => (string)p["Definition"]!["Name"] == "AI")["Settings"]!["DisplayName"]);
            }

            var translation = host.Get<TranslationController>();
            using (Seed.As(Seed.Editor))
            {
                var ai = Seed.Answer(translation.Providers()).Json!.Single(provider => (string)provider["Name"] == "AI");
                // The editor-facing Providers and AvailableServices show the saved values in the
                // next call, without a cache reset.
                Assert.Equal(("Machine translation", "Be brief.", "fr-FR"), ((string)ai["DisplayName"], (string)ai["DefaultPrompt"], (string)ai["SupportedLanguages"]![0]));
                Assert.Equal("Machine translation", (string)Seed.Answer(translation.AvailableServices()).Json!["Data"]!.Single(s => (string)s["ServiceName"] == "AI")["DisplayName"]);
            }

            using (Seed.As(Seed.Admin))
                Assert.Equal(HttpStatusCode.OK, Seed.Answer(Controller().DeleteProvider(new TranslationSettingsController.ServiceRequest { ServiceName = "AI" })).Status);
            Assert.Null(providers.Get("AI"));
            using (Seed.As(Seed.Editor))
                Assert.DoesNotContain(Seed.Answer(translation.Providers()).Json!, provider => (string)provider["Name"] == "AI");
        }
        finally
        {
            // The original AI provider is saved back even when an assertion fails, because other
            // tests expect its seeded values.
            providers.Save(original);
        }
    }

    [Fact]
    public void Saved_settings_reach_the_translation_settings_and_the_job_manager()
    {
        var store = host.Get<ITranslationConfigStore>();
        var original = store.Get();
        try
        {
            using (Seed.As(Seed.Admin))
                Assert.Equal(HttpStatusCode.OK, Seed.Answer(Controller().SaveSettings(new TranslationSettingsSaveRequest
                {
                    MaxConcurrentTranslationJobs = 3, MaxConcurrentJobsPerBatch = 1, ExcludedContentTypes = ["campaign", "promo"], DisplayCosts = false
                })).Status);

            var settings = host.Get<TranslationSettings>();
            // The saved limits and flags reach TranslationSettings in the next read, and
            // TranslationJobManager reports the same two limits.
            Assert.Equal((3, 1, false), (settings.GetMaxConcurrentTranslationJobs(), settings.GetMaxConcurrentJobsPerBatch(), settings.GetDisplayCosts()));
            Assert.Equal(new[] { "campaign", "promo" }, settings.GetExcludedContentTypes());
            Assert.Equal((3, 1), (host.Get<TranslationJobManager>().GetMaxConcurrentJobs(), host.Get<TranslationJobManager>().GetMaxConcurrentJobsPerBatch()));
        }
        finally
        {
            store.Save(original);
        }
    }

    [Fact]
    public void The_content_type_of_an_item_is_its_type_key()
    {
        using var admin = Seed.As(Seed.Admin);
        // The item's content type is answered as the key "promo".
        var answer = Seed.Answer(Controller().ContentTypeOf(new TranslationSettingsController.ItemRequest { Store = Seed.Store, ItemId = Seed.Promo.ToString("B") }));
        Assert.Equal("promo", (string)answer.Json!["ContentType"]);
    }

    [Fact]
    public void Refusals_answer_with_the_status_of_their_code()
    {
        var controller = Controller();
        HttpStatusCode Status(System.Web.Mvc.ActionResult result) => Seed.Answer(result).Status;
        using (Seed.As(Seed.Admin))
        {
            // An unknown service answers 404. An unknown field (Colour) and an unknown content
            // type answer 409. A negative job count, a malformed item id and a null body answer
            // 400, and the null body also carries the code request-invalid.
            Assert.Equal(HttpStatusCode.NotFound, Status(controller.SaveProvider(new TranslationProviderSaveRequest { ServiceName = "Nope" })));
            Assert.Equal(HttpStatusCode.Conflict, Status(controller.SaveProvider(new TranslationProviderSaveRequest { ServiceName = "AI", Fields = new() { ["Colour"] = "x" } })));
            Assert.Equal(HttpStatusCode.Conflict, Status(controller.SaveSettings(new TranslationSettingsSaveRequest { ExcludedContentTypes = ["no-such-type"] })));
            Assert.Equal(HttpStatusCode.BadRequest, Status(controller.SaveSettings(new TranslationSettingsSaveRequest { MaxConcurrentTranslationJobs = -1 })));
            Assert.Equal(HttpStatusCode.BadRequest, Status(controller.ContentTypeOf(new TranslationSettingsController.ItemRequest { Store = Seed.Store, ItemId = "bad" })));
            var invalid = Seed.Answer(controller.SaveSettings(null));
            Assert.Equal((HttpStatusCode.BadRequest, "request-invalid"), (invalid.Status, (string)invalid.Json!["code"]));

            var providers = host.Get<ITranslationProviderStore>();
            var versions = providers.Get("Create Versions");
            providers.Delete("Create Versions");
            try
            {
                // Deleting a provider whose document is already gone answers 404.
                Assert.Equal(HttpStatusCode.NotFound, Status(controller.DeleteProvider(new TranslationSettingsController.ServiceRequest { ServiceName = "Create Versions" })));
            }
            finally
            {
                providers.Save(versions);
            }
        }

        using (Seed.As(Seed.Editor))
            Assert.Equal(HttpStatusCode.Forbidden, Status(controller.Index()));
        Assert.Equal(HttpStatusCode.Unauthorized, Status(controller.Index()));
    }

    [Fact]
    public void Init_converts_legacy_language_and_template_ids_and_retries_the_unresolved_ones()
    {
        var documents = host.Get<ISettingsDocumentStore>();
        // Takes the raw stored documents and writes legacy forms of cloned copies. Supported
        // languages become braced ids, one seeded and one random that cannot resolve, and the
        // excluded content type becomes an id.
        var (providers, translation) = (documents.Read("translation-providers"), documents.Read("translation"));
        var unknown = Guid.NewGuid().ToString("B");
        var legacy = (JObject)providers.DeepClone();
        legacy["Create Versions"]!["SupportedLanguages"] = new JArray("{10000000-0000-0000-0000-00000000000E}", unknown);
        var legacySettings = (JObject)translation.DeepClone();
        legacySettings["ExcludedContentTypes"] = new JArray("20000000-0000-0000-0000-000000000005");
        try
        {
            documents.Write("translation-providers", legacy);
            documents.Write("translation", legacySettings);
            // Restart makes Init convert these documents. The assertions expect the seeded
            // language id converted, the random id left as it was, and the content type id turned
            // into its key. They also expect a trace line counting the one language id still
            // unresolved.
            Restart();

            Assert.Equal(new[] { "fr-FR", unknown }, host.Get<ITranslationProviderStore>().Get("Create Versions").GetSupportedLanguages());
            Assert.Equal(new[] { "promo" }, host.Get<TranslationSettings>().GetExcludedContentTypes());
            Assert.Contains(host.TraceLog.Recent, line => line.Contains("1 supported language id(s) of translation providers could not be resolved yet"));
        }
        finally
        {
            documents.Write("translation-providers", providers);
            documents.Write("translation", translation);
            // After the originals are written back, the settings cache is cleared so the stores
            // read them again rather than the converted copies.
            host.Get<SettingsCacheInvalidator>().InvalidateAll();
        }
    }

    private static void Restart()
    {
        // The write lock guards the global route table while it is cleared, before Init maps its
        // routes again.
        using (RouteTable.Routes.GetWriteLock())
            RouteTable.Routes.Clear();
        new Init().Process(null);
    }
}
