/*
 * Runs AI translation batches through the translation controller and checks what they write, then
 * tests the rules applied field by field: the standard handler, the shared-field filter, refusal
 * of executable content and exclusion by content type. Value reads a field back from the current
 * version in a locale and is reused by the batch tests. The test that changes the translation
 * settings saves the old ones back afterwards.
 */
using System.Net;
using Ixrovik.Content.Contracts;
using Ixrovik.Localization.Translation;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class AiTranslationTests(HostFixture host)
{
    /// <summary>
    /// Carried fields are included; Single throws when no field has the name, so a null result
    /// means the field is listed without a value, as for a locale that was not written.
    /// </summary>
    internal static string Value(IContentStores stores, Guid item, string locale, string field) =>
        stores.Resolve(Seed.Store).FieldsOf(new ContentRef(Seed.Store, item, locale, VersionSelector.Current),
                new ContentFieldListing(ContentFieldInheritance.IncludeCarried, ContentFieldOrder.Native, false))
            .Single(value => value.Name == field).CanonicalValue;

    [Fact]
    public async Task An_AI_batch_writes_the_translated_fields_of_the_page_and_its_component()
    {
        var controller = host.Get<TranslationController>();
        using var signedIn = Seed.As(Seed.Editor);
        // One item in two languages gives 2 jobs, and the component's Heading is written within
        // the page's jobs, as no third job appears.
        var answer = Seed.Answer(await controller.RequestBatchTranslation(BatchQueueTests.Request("AI", Guid.NewGuid(), Seed.Home)));
        var batch = await BatchQueueTests.WaitForEnd((Guid)answer.Json["id"]!);

        Assert.Equal(("Completed", 2), (batch.Status, batch.CompletedJobs));
        Assert.True(batch.TotalCost > 0);
        var stores = host.Get<IContentStores>();
        // The AI provider in this host prefixes the source text, markup included, with the target
        // locale in brackets; the date field and the shared Brand field keep their source values.
        Assert.Equal("[de-DE] Welcome home", Value(stores, Seed.Home, "de-DE", "Title"));
        Assert.Equal("[fr-FR] <p>Welcome to <strong>Ixrovik</strong>. <a href=\"/about\">Read more</a></p>",
            Value(stores, Seed.Home, "fr-FR", "Body"));
        Assert.Equal("2026-01-15", Value(stores, Seed.Home, "de-DE", "Publish Date"));
        Assert.Equal("Ixrovik", Value(stores, Seed.Home, "de-DE", "Brand"));
        Assert.Equal("[de-DE] Spring offer", Value(stores, Seed.Promo, "de-DE", "Heading"));

        // The first row's last payload holds the source text that was sent and the raw answer,
        // which carries that row's locale prefix.
        var row = (await host.Get<TranslationManager>().ListBatchTranslations(batch.Id)).First();
        var payload = Seed.Answer(await controller.JobLastPayload(row.Id.ToString()));
        Assert.Equal(HttpStatusCode.OK, payload.Status);
        Assert.Contains("Welcome home", (string)payload.Json["Payload"]);
        Assert.Contains("[" + row.TargetLanguage + "] Welcome home", (string)payload.Json["RawResponse"]);
    }
}

[Collection("host")]
public class TranslationRuleTests(HostFixture host)
{
    /// <summary>
    /// Every field belongs to the English persisted version 1 of the home item and gets a new field
    /// id each call; the type key is what CanHandle looks at.
    /// </summary>
    private static TranslationContentField Field(string name, string type, string value, bool shared = false) => new(
        new ContentRef(Seed.Store, Seed.Home, "en", VersionSelector.Persisted(1)),
        new FieldValue { Name = name, FieldId = Guid.NewGuid(), Kind = ContentFieldKind.Text, CanonicalValue = value },
        new ContentTypeFieldView { Name = name, TypeKey = type, IsShared = shared },
        "home", "/content/home");

    [Fact]
    public async Task The_standard_handler_takes_text_fields_and_reconciles_rich_text_with_its_source()
    {
        ITranslationFieldHandler handler = new StandardFieldHandler();
        Assert.True(handler.CanHandle(Field("Title", "Single-Line Text", "a")));
        // A lower-case type key is accepted as well, and a Date field is not handled.
        Assert.True(handler.CanHandle(Field("Summary", "multi-line text", "a")));
        Assert.False(handler.CanHandle(Field("Publish Date", "Date", "2026-01-15")));

        var body = Field("Body", "Rich Text", "<p>Hello <b>world</b></p>");
        var created = handler.CreateTranslationField(body);
        Assert.Equal((body.FieldId.ToString(), Seed.Home.ToString(), "<p>Hello <b>world</b></p>", "/content/home"),
            (created.FieldId, created.ItemId, created.FieldValue, created.ItemPath));

        // The styled span is not in the source, so its tags are dropped and its text kept, with
        // the change recorded in MarkupAdjustment; a single-line text value is passed on unchanged
        // even with markup in it.
        var translated = new TranslatedField { FieldValue = "<p>Hallo <span style=\"x\">Welt</span> <b>!</b></p>", SourceValue = created.SourceValue };
        Assert.Equal("<p>Hallo Welt <b>!</b></p>", await handler.GetTargetFieldValue(translated, body));
        Assert.Equal("removed <span>", translated.MarkupAdjustment);
        var plain = new TranslatedField { FieldValue = "Hallo <span>", SourceValue = "Hello" };
        Assert.Equal("Hallo <span>", await handler.GetTargetFieldValue(plain, Field("Title", "Single-Line Text", "Hello")));
    }

    [Fact]
    public void The_shared_field_filter_follows_the_skip_setting()
    {
        // Single requires exactly one registered filter; shared fields are skipped under the saved
        // settings, and the finally block saves those back so later tests in the collection see
        // them.
        ITranslationFieldFilter filter = host.Get<IEnumerable<ITranslationFieldFilter>>().Single();
        var settings = host.Get<Settings.ITranslationConfigStore>();
        var saved = settings.Get();
        Assert.True(filter.ShouldSkipField(Field("Brand", "Single-Line Text", "Ixrovik", shared: true)));
        Assert.False(filter.ShouldSkipField(Field("Title", "Single-Line Text", "Home")));
        try
        {
            settings.Save(new Settings.TranslationConfig { SkipSharedFieldsDuringTranslation = false, ExcludedContentTypes = saved.ExcludedContentTypes });
            Assert.False(filter.ShouldSkipField(Field("Brand", "Single-Line Text", "Ixrovik", shared: true)));
        }
        finally
        {
            settings.Save(saved);
        }
    }

    [Fact]
    public async Task A_translation_that_carries_executable_content_is_refused_and_nothing_of_its_item_is_written()
    {
        var request = BatchQueueTests.Request("AI", Guid.NewGuid(), Seed.Embed);
        // Removing the second mapping leaves only de-DE, so the batch has a single row; its
        // refusal keeps the Title from being written as well as the Summary.
        request.LanguageMappings.RemoveAt(1);
        using (Seed.As(Seed.Editor))
        {
            var batch = await BatchQueueTests.WaitForEnd((Guid)Seed.Answer(await host.Get<TranslationController>().RequestBatchTranslation(request)).Json["id"]!);
            var row = (await host.Get<TranslationManager>().ListBatchTranslations(batch.Id)).Single();
            Assert.Equal("Error", row.Status);
            Assert.Contains("The translation of the field 'Summary' was refused: it contains executable content (a <script> element)", row.Message);
        }

        var stores = host.Get<IContentStores>();
        Assert.Null(AiTranslationTests.Value(stores, Seed.Embed, "de-DE", "Title"));
        Assert.Null(AiTranslationTests.Value(stores, Seed.Embed, "de-DE", "Summary"));
    }

    [Fact]
    public async Task An_item_of_an_excluded_content_type_is_skipped_with_its_reason()
    {
        using (Seed.As(Seed.Editor))
        {
            var answer = Seed.Answer(await host.Get<TranslationController>().RequestBatchTranslation(
                BatchQueueTests.Request("AI", Guid.NewGuid(), Seed.Campaign)));
            // Campaign's content type is excluded, so both of its language pairs come back as
            // skipped with that reason, one entry per pair.
            Assert.All(answer.Json["skipped"]!, entry => Assert.Equal("Its content type is excluded from translation.", (string)entry["error"]));
            Assert.Equal(2, answer.Json["skipped"]!.Count());
        }
    }
}
