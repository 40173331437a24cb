/*
 * Reads through TranslationController as a signed-in user. It covers listing and filtering
 * batches, a batch's details and jobs, an item's translations, providers and services, the items
 * tree, the streamed subitem count and batch name suggestions. It also checks that anonymous calls
 * are refused. Batches come from Run, which submits a real request and waits for the batch to end,
 * so the listings see finished batches. Tests that change shared settings, provider or profile
 * documents restore them in finally blocks, because every test in the collection reads the same
 * database.
 */
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.Localization.Translation;
using Ixrovik.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class ReadTests(HostFixture host)
{
    private TranslationController Controller() => host.Get<TranslationController>();

    /// <summary>
    /// Builds a request for the single item and keeps only the mapping for the chosen target, so
    /// the batch has one job. It submits the request as the given user and waits until
    /// BatchQueueTests.WaitForEnd returns the finished batch.
    /// </summary>
    private static async Task<TranslationBatch> Run(TranslationController controller, string user, string provider, Guid item, string target)
    {
        var request = BatchQueueTests.Request(provider, Guid.NewGuid(), item);
        request.LanguageMappings.RemoveAll(mapping => mapping.TargetLanguage != target);
        using (Seed.As(user))
            return await BatchQueueTests.WaitForEnd((Guid)Seed.Answer(await controller.RequestBatchTranslation(request)).Json["id"]!);
    }

    /// <summary>
    /// Takes the Id of each batch in a listing answer, keeping the listing's order.
    /// </summary>
    private static List<Guid> Ids(ActionResult result) =>
        Seed.Answer(result).Json!.Select(batch => (Guid)batch["Id"]!).ToList();

    [Fact]
    public async Task Batches_are_listed_newest_first_with_paging_and_each_filter()
    {
        var controller = Controller();
        // x is created before y, so a newest-first listing puts y alone on the first page of size
        // 1 and x at skip 1.
        var x = await Run(controller, Seed.Editor2, "Create Versions", Seed.Team, "fr-FR");
        var y = await Run(controller, Seed.Editor, "AI", Seed.About, "de-DE");
        using var admin = Seed.As(Seed.Admin);

        Assert.Equal(new[] { y.Id }, Ids(await controller.Batches(take: 1)));
        Assert.Equal(new[] { x.Id }, Ids(await controller.Batches(take: 1, skip: 1)));
        // A fromUtc of y's creation time in round-trip format keeps y and leaves out the earlier
        // x.
        Assert.Equal(new[] { y.Id }, Ids(await controller.Batches(fromUtc: y.CreatedAtUtc.ToString("o"))));
        Assert.All(Seed.Answer(await controller.Batches(status: "Completed")).Json!, batch => Assert.Equal("Completed", (string)batch["Status"]));

        void Filtered(List<Guid> ids, Guid kept, Guid left)
        {
            Assert.Contains(kept, ids);
            Assert.DoesNotContain(left, ids);
        }

        Filtered(Ids(await controller.Batches(user: Seed.Editor2)), x.Id, y.Id);
        Filtered(Ids(await controller.Batches(provider: "AI")), y.Id, x.Id);
        Filtered(Ids(await controller.Batches(targetLanguage: "fr-FR")), x.Id, y.Id);
        // An item filter resolves the id within a store and language; the last call in this test
        // passes no store or language and is answered 400.
        Filtered(Ids(await controller.Batches(itemIdOrPath: Seed.Team.ToString(), store: Seed.Store, language: "en")), x.Id, y.Id);
        // With subitems included, a path filter on /content/home/about matches both batches:
        // About's own and Team's, whose job path is /content/home/about/team.
        var subtree = Ids(await controller.Batches(itemIdOrPath: "/content/home/about", itemIncludeSubitems: true, store: Seed.Store, language: "en"));
        Assert.Contains(x.Id, subtree);
        Assert.Contains(y.Id, subtree);
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.Batches(itemIdOrPath: Seed.Team.ToString())).Status);
    }

    [Fact]
    public async Task Batches_show_a_person_without_view_all_rights_only_their_own_and_costs_only_when_displayed()
    {
        var controller = Controller();
        var costly = await Run(controller, Seed.Editor, "AI", Seed.Team, "fr-FR");
        // Created straight through the manager under the reviewer's name with no jobs, so only who
        // initiated it decides whether it is listed.
        var own = new TranslationBatch { Id = Guid.NewGuid(), Status = "Completed", Provider = "AI", InitiatedByUser = Seed.Reviewer };
        await new TranslationBatchManager().CreateBatchAsync(own);

        // The reviewer sees only their own batch. Editor2 is expected to see every batch,
        // including one Editor2 did not start.
        using (Seed.As(Seed.Reviewer))
            Assert.Equal(new[] { own.Id }, Ids(await controller.Batches()));
        using (Seed.As(Seed.Editor2))
        {
            var all = Seed.Answer(await controller.Batches()).Json!;
            Assert.Contains(all, batch => (Guid)batch["Id"]! == own.Id);
            // While DisplayCosts is on, the AI batch carries a positive cost.
            Assert.True((decimal)all.Single(batch => (Guid)batch["Id"]! == costly.Id)["TotalCost"]! > 0);
        }

        var settings = host.Get<ITranslationConfigStore>();
        var saved = settings.Get();
        // Turning DisplayCosts off makes TotalCost come back as JSON null, not zero and not
        // missing. The finally block writes the saved config back for later tests.
        settings.Save(new TranslationConfig { DisplayCosts = false, ExcludedContentTypes = saved.ExcludedContentTypes, SkipSharedFieldsDuringTranslation = true });
        try
        {
            using (Seed.As(Seed.Editor2))
                Assert.Equal(JTokenType.Null, Seed.Answer(await controller.Batches()).Json!.Single(batch => (Guid)batch["Id"]! == costly.Id)["TotalCost"]!.Type);
        }
        finally
        {
            settings.Save(saved);
        }
    }

    [Fact]
    public async Task A_batch_its_jobs_and_an_items_translations_are_read_back()
    {
        var controller = Controller();
        var batch = await Run(controller, Seed.Editor, "Create Versions", Seed.Team, "de-DE");
        using var editor = Seed.As(Seed.Editor);

        Assert.Equal("Completed", (string)Seed.Answer(await controller.BatchInfo(batch.Id.ToString())).Json!["Status"]);
        // An unknown but well-formed id answers Exists false rather than an error status; a
        // malformed id answers 400.
        var unknown = Seed.Answer(await controller.BatchInfo(Guid.NewGuid().ToString())).Json!;
        Assert.False((bool)unknown["Exists"]!);
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.BatchInfo("not-a-guid")).Status);

        var job = Seed.Answer(await controller.BatchJobs(batch.Id.ToString())).Json!.Single();
        // The single job carries the item's name and path read from the store.
        Assert.Equal(("team", "/content/home/about/team", "Completed"), ((string)job["ItemName"], (string)job["ItemPath"], (string)job["Status"]));
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.BatchJobs("x")).Status);

        // The id is passed braced ("B" format); other calls pass the plain format. The records
        // come back in the order en, de-DE, fr-FR, all with source en, and the de-DE record at
        // index 1 was completed by this test's batch.
        var translations = Seed.Answer(await controller.GetTranslations(Seed.Team.ToString("B"), Seed.Store, "en")).Json!;
        Assert.Equal(new[] { "en", "de-DE", "fr-FR" }, translations.Select(record => (string)record["TargetLanguage"]));
        Assert.All(translations, record => Assert.Equal("en", (string)record["SourceLanguage"]));
        Assert.Equal("Completed", (string)translations[1]!["Status"]);
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.GetTranslations("bad", Seed.Store, "en")).Status);
    }

    [Fact]
    public void Providers_and_services_come_from_the_provider_settings()
    {
        var controller = Controller();
        var providers = host.Get<ITranslationProviderStore>();
        using var editor = Seed.As(Seed.Editor);

        var listed = Seed.Answer(controller.Providers()).Json!;
        var ai = listed.Single(provider => (string)provider["Name"] == "AI");
        // Display name, default prompt and supported languages are the values from the AI
        // provider's settings.
        Assert.Equal(("AI Translation", "Use a friendly tone."), ((string)ai["DisplayName"], (string)ai["DefaultPrompt"]));
        Assert.Equal(new[] { "de-DE", "fr-FR" }, ai["SupportedLanguages"]!.Select(language => (string)language));

        var versions = providers.Get("Create Versions");
        // With the Create Versions document deleted, Providers drops it, but AvailableServices
        // still lists the service with IsConfigured false. The finally block saves the document
        // back.
        providers.Delete("Create Versions");
        try
        {
            Assert.DoesNotContain(Seed.Answer(controller.Providers()).Json!, provider => (string)provider["Name"] == "Create Versions");
            var services = Seed.Answer(controller.AvailableServices()).Json!["Data"]!;
            Assert.False((bool)services.Single(service => (string)service["ServiceName"] == "Create Versions")["IsConfigured"]!);
            Assert.True((bool)services.Single(service => (string)service["ServiceName"] == "AI")["IsConfigured"]!);
        }
        finally
        {
            providers.Save(versions);
        }
    }

    [Fact]
    public async Task The_items_tree_leaves_out_excluded_types_and_export_filtered_items()
    {
        var controller = Controller();
        using var editor = Seed.As(Seed.Editor);
        var answer = Seed.Answer(await controller.DiscoverItemsTree(new DiscoverItemsTreeRequest { Store = Seed.Store, Language = "en", RootItemIds = [Seed.Home.ToString()] }));

        var home = answer.Json!["Trees"]!.Single();
        // The tree node returns the id braced and upper-case, along with the store, name, path,
        // folder flag and icon path.
        Assert.Equal((Seed.Store, Seed.Home.ToString("B").ToUpperInvariant(), "home", "/content/home", false, "/temp/iconcache/applications/32x32/document_text.png"),
            ((string)home["Store"], (string)home["Id"], (string)home["Name"], (string)home["Path"], (bool)home["IsFolder"], (string)home["Icon"]));
        // Only about and embed are expected under home; names are sorted because the answer's
        // order is not asserted.
        Assert.Equal(new[] { "about", "embed" }, home["Children"]!.Select(child => (string)child["Name"]).OrderBy(name => name));
        Assert.Equal("team", (string)home["Children"]!.Single(child => (string)child["Name"] == "about")["Children"]![0]!["Name"]);
        // A request without RootItemIds is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.DiscoverItemsTree(new DiscoverItemsTreeRequest { Store = Seed.Store, Language = "en" })).Status);
    }

    /// <summary>
    /// Gives the controller a real HttpContext whose response writes into a StringWriter, so the
    /// streamed body can be read after the action returns. Each call uses a new controller and
    /// writer so outputs do not mix.
    /// </summary>
    private static (TranslationController Controller, StringWriter Output) Streaming(TranslationController controller)
    {
        var output = new StringWriter();
        var context = new HttpContext(new HttpRequest("", "http://localhost/ixrovik/translation/DiscoverSubitemCountStream", ""), new HttpResponse(output));
        controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), new RouteData(), controller);
        return (controller, output);
    }

    [Fact]
    public async Task The_subitem_count_streams_as_NDJSON()
    {
        using var editor = Seed.As(Seed.Editor);
        var (controller, output) = Streaming(Controller());
        await controller.DiscoverSubitemCountStream(new DiscoverSubitemCountRequest { Store = Seed.Store, ItemId = Seed.Home.ToString("B"), Language = "en" });
        // The body is newline-delimited JSON. Only the last line, the final total, is checked: a
        // count of 3 with complete true.
        Assert.Equal("{\"count\":3,\"complete\":true}", output.ToString().Trim().Split('\n').Last());

        (controller, output) = Streaming(Controller());
        await controller.DiscoverSubitemCountStream(new DiscoverSubitemCountRequest { Store = Seed.Store, ItemId = Guid.NewGuid().ToString(), Language = "en" });
        // An unknown item streams a single line with count 0 rather than failing.
        Assert.Equal("{\"count\":0,\"complete\":true}\n", output.ToString());

        (controller, output) = Streaming(Controller());
        await controller.DiscoverSubitemCountStream(new DiscoverSubitemCountRequest { Store = Seed.Store, ItemId = "bad", Language = "en" });
        // The streaming action sets the status on the response itself, so a malformed id shows as
        // status 400 there.
        Assert.Equal(400, controller.Response.StatusCode);
    }

    [Fact]
    public async Task A_batch_name_comes_from_the_default_chat_model_or_falls_back()
    {
        var controller = Controller();
        var request = new SuggestBatchNameRequest { Items = [new TranslationItemRequest { Store = Seed.Store, ItemId = Seed.About.ToString() }], Language = "en", TargetLanguages = ["de-DE", "fr-FR"] };
        using var editor = Seed.As(Seed.Editor);
        // With the seeded agent profile, the suggestion the test expects is "about translation
        // (de-DE, fr-FR)".
        Assert.Equal("about translation (de-DE, fr-FR)", (string)Seed.Answer(await controller.SuggestBatchName(request)).Json!["name"]);

        var documents = host.Get<Settings.Sql.ISettingsDocumentStore>();
        var profile = documents.Read("agent-profile");
        // Replacing the profile with one that holds only a Name, then clearing the settings cache
        // so the next call reads it, gives the fallback name "about → de-DE/fr-FR".
        documents.Write("agent-profile", new JObject { ["Name"] = "Default agent" });
        host.Get<SettingsCacheInvalidator>().InvalidateAll();
        try
        {
            Assert.Equal("about → de-DE/fr-FR", (string)Seed.Answer(await controller.SuggestBatchName(request)).Json!["name"]);
        }
        finally
        {
            documents.Write("agent-profile", profile);
            host.Get<SettingsCacheInvalidator>().InvalidateAll();
        }

        // A null request is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, Seed.Answer(await controller.SuggestBatchName(null)).Status);
    }

    [Fact]
    public async Task An_anonymous_request_is_refused()
    {
        var controller = Controller();
        // No user is signed in. Every read action is answered 401 even with empty requests that
        // would otherwise be answered 400, as the items tree test shows, so the sign-in check
        // comes before argument checks.
        ActionResult[] answers =
        [
            await controller.Batches(), await controller.BatchInfo(Guid.NewGuid().ToString()), await controller.BatchJobs(Guid.NewGuid().ToString()),
            await controller.GetTranslations(Seed.Home.ToString(), Seed.Store, "en"), controller.Providers(), controller.AvailableServices(),
            await controller.DiscoverItemsTree(new DiscoverItemsTreeRequest()), await controller.SuggestBatchName(new SuggestBatchNameRequest()),
            await controller.JobLastPayload(Guid.NewGuid().ToString())
        ];
        Assert.All(answers, answer => Assert.Equal(HttpStatusCode.Unauthorized, Seed.Answer(answer).Status));
    }
}
