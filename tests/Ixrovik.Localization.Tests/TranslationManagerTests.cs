/*
 * Exercises TranslationManager, resolved from the shared host fixture, in three tests. The first
 * two write through LogTranslation and read back with the Get and List methods. The first covers
 * insert, update by id and mismatched updates, the second covers listing by store and item, by
 * batch, and by recency with paging and session filters. The third builds records in memory to
 * check which record counts as effective for a target language.
 */
using Ixrovik.Localization.Translation;
using Xunit;

namespace Ixrovik.Localization.Tests;

/// <summary>TranslationManager against the SQL Server stand-in.</summary>
[Collection("host")]
public class TranslationManagerTests(HostFixture host)
{
    /// <summary>
    /// Resolved from the fixture on each access, not cached in a field.
    /// </summary>
    private TranslationManager Manager => host.Get<TranslationManager>();

    [Fact]
    public async Task A_logged_translation_is_inserted_then_updated_only_for_its_own_store_and_item()
    {
        var item = Guid.NewGuid();
        // Without translationId the call inserts and returns the new id; metadata is stored as
        // given and TotalCost stays null.
        var id = await Manager.LogTranslation(Seed.Store, item, "de-DE", "en", "In Progress", "h1", metadata: "{\"a\":1}");
        var inserted = await Manager.GetTranslationById(id);
        Assert.Equal((item, "de-DE", "en", "In Progress", "h1", "{\"a\":1}", (decimal?)null), (inserted.ItemId, inserted.TargetLanguage,
            inserted.SourceLanguage, inserted.Status, inserted.Hash, inserted.Metadata, inserted.TotalCost));

        // Passing translationId makes the call update that row and return the same id; SequenceId
        // must survive while Version changes.
        Assert.Equal(id, await Manager.LogTranslation(Seed.Store, item, "de-DE", "en", "Completed", null, "done", translationId: id, totalCost: 0.25m));
        var updated = await Manager.GetTranslationById(id);
        Assert.Equal(("Completed", "done", 0.25m, inserted.SequenceId), (updated.Status, updated.Message, updated.TotalCost, updated.SequenceId));
        Assert.NotEqual(inserted.Version, updated.Version);

        // An existing id paired with another store or item throws, and the row keeps its status,
        // as the later check confirms.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.LogTranslation("web", item, "de-DE", "en", "Error", null, translationId: id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.LogTranslation(Seed.Store, Guid.NewGuid(), "de-DE", "en", "Error", null, translationId: id));
        Assert.Equal("Completed", (await Manager.GetTranslationById(id)).Status);
        // An unknown id gives null rather than throwing.
        Assert.Null(await Manager.GetTranslationById(Guid.NewGuid()));
    }

    [Fact]
    public async Task Translations_are_listed_by_item_by_batch_in_sequence_and_newest_first_in_pages()
    {
        var item = Guid.NewGuid();
        var batch = Guid.NewGuid();
        var ids = new List<Guid>();
        foreach (var language in new[] { "fr-FR", "de-DE", "en" })
        {
            ids.Add(await Manager.LogTranslation(Seed.Store, item, language, "en", "Pending", null, batchId: batch));
            // The delay separates timestamps so newest-first order is predictable: ids[2] ("en")
            // is newest.
            await Task.Delay(20);
        }

        // The order of the item listing isn't asserted, so both sides are sorted before comparing.
        Assert.Equal(ids.OrderBy(id => id), (await Manager.ListTranslations(Seed.Store, item.ToString())).Select(record => record.Id).OrderBy(id => id));
        Assert.Empty(await Manager.ListTranslations("web", item.ToString()));
        Assert.Equal(ids, (await Manager.ListBatchTranslations(batch)).Select(record => record.Id));
        // take 2 yields [ids[2], ids[1]]; adding skip 1 shifts the window to [ids[1], ids[0]].
        Assert.Equal(new[] { ids[2], ids[1] }, (await Manager.ListRecentTranslations(take: 2)).Select(record => record.Id));
        Assert.Equal(new[] { ids[1], ids[0] }, (await Manager.ListRecentTranslations(take: 2, skip: 1)).Select(record => record.Id));

        var session = Guid.NewGuid();
        // Linking the batch to a session lets ListRecentTranslations filter by it; the next record
        // has no batch, so it is left out.
        await new TranslationBatchManager().CreateBatchAsync(new TranslationBatch { Id = batch, InitiatorSessionId = session.ToString() });
        await Manager.LogTranslation(Seed.Store, item, "de-DE", "en", "Error", null);
        Assert.Equal(new[] { ids[2], ids[1], ids[0] }, (await Manager.ListRecentTranslations(session)).Select(record => record.Id));
        Assert.Empty(await Manager.ListRecentTranslations(session, "Error"));
    }

    [Fact]
    public void The_latest_effective_record_prefers_an_active_status_over_a_newer_finished_one()
    {
        var now = DateTime.UtcNow;
        var records = new[]
        {
            new TranslationRecord { TargetLanguage = "de-DE", Status = "Completed", Timestamp = now },
            new TranslationRecord { TargetLanguage = "de-DE", Status = "Pending", Timestamp = now.AddMinutes(-5) },
            new TranslationRecord { TargetLanguage = "fr-FR", Status = "Error", Timestamp = now.AddMinutes(-9) },
            new TranslationRecord { TargetLanguage = "fr-FR", Status = "Completed", Timestamp = now.AddMinutes(-1) }
        };

        // de-DE picks the older Pending over the newer Completed; fr-FR has no active status, so
        // the newer Completed beats Error.
        Assert.Equal("Pending", Manager.SelectLatestEffectiveRecord(records, "de-DE").Status);
        Assert.Equal("Completed", Manager.SelectLatestEffectiveRecord(records, "fr-FR").Status);
        // With no match, a record carrying the requested language and a null status comes back
        // instead of null.
        var none = Manager.SelectLatestEffectiveRecord(records, "en");
        Assert.Equal(("en", null), (none.TargetLanguage, none.Status));
    }
}
