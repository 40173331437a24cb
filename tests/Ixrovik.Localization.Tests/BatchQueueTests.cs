/*
 * Drives translation batches through the controller and the batch-translate function, then waits
 * on the background worker that runs them. Request, WaitForEnd and Eventually are shared with the
 * other test classes: a test queues a batch, polls until it has a completion time, then checks its
 * counts and rows. BatchQueueTests covers queuing, skipping of invalid entries and the worker's
 * pace against an unreachable database; BatchManagementTests covers aborting, retrying and session
 * subscriptions. Tests that need rows to stay Pending hold the worker with PauseWorker.
 */
using System.Net;
using Ixrovik.Content.Contracts;
using Ixrovik.Localization.Translation;
using Ixrovik.Localization.Translation.Models;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class BatchQueueTests(HostFixture host)
{
    /// <summary>
    /// Item ids are sent in braced form, which is how skipped entries echo them back; with the two
    /// target languages each item yields two jobs.
    /// </summary>
    internal static BatchTranslationRequest Request(string provider, Guid session, params Guid[] items) => new()
    {
        SessionId = session,
        Provider = provider,
        Items = items.Select(id => new TranslationItemRequest { Store = Seed.Store, ItemId = id.ToString("B") }).ToList(),
        LanguageMappings =
        [
            new LanguageMapping { SourceLanguage = "en", TargetLanguage = "de-DE" },
            new LanguageMapping { SourceLanguage = "en", TargetLanguage = "fr-FR" }
        ]
    };

    /// <summary>
    /// Polls every 100 ms for at most 300 attempts, about 30 seconds; a batch not yet found or
    /// without a completion time keeps the loop going, and the timeout throws so the test fails
    /// instead of hanging.
    /// </summary>
    internal static async Task<TranslationBatch> WaitForEnd(Guid batchId)
    {
        var batches = new TranslationBatchManager();
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var batch = await batches.GetBatchAsync(batchId);
            if (batch?.CompletedAtUtc != null) return batch;
            await Task.Delay(100);
        }

        throw new TimeoutException("Batch " + batchId + " did not end.");
    }

    /// <summary>Waits for what the worker announces after a batch ends.</summary>
    internal static async Task Eventually(Func<bool> condition)
    {
        // Up to 100 checks 100 ms apart, about 10 seconds; it returns quietly when time runs out
        // and leaves the failure to the assertion that follows.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task A_queued_batch_creates_the_target_versions_in_the_background()
    {
        var controller = host.Get<TranslationController>();
        (HttpStatusCode Status, Newtonsoft.Json.Linq.JToken Json) answer;
        using (Seed.As(Seed.Editor))
            answer = Seed.Answer(await controller.RequestBatchTranslation(Request("Create Versions", Guid.NewGuid(), Seed.About, Seed.Team)));

        Assert.Equal(HttpStatusCode.OK, answer.Status);
        Assert.Empty(answer.Json["skipped"]!);
        var batch = await WaitForEnd((Guid)answer.Json["id"]!);

        // Two items in two languages: 4 expected and completed jobs, 4 rows, and a version of each
        // item in each target locale.
        Assert.Equal(("Completed", 4, 4, 0), (batch.Status, batch.ExpectedJobs, batch.CompletedJobs, batch.ErrorJobs));
        var rows = await host.Get<TranslationManager>().ListBatchTranslations(batch.Id);
        Assert.Equal(4, rows.Count);
        Assert.All(rows, row => Assert.Equal("Completed", row.Status));
        foreach (var item in new[] { Seed.About, Seed.Team })
        foreach (var locale in new[] { "de-DE", "fr-FR" })
            Assert.NotEmpty(ContractItemReads.VersionNumbersOf(Seed.Store, item, locale)!);
    }

    [Fact]
    public async Task Invalid_items_and_languages_are_skipped_and_an_unknown_provider_is_refused()
    {
        var controller = host.Get<TranslationController>();
        var request = Request("Create Versions", Guid.NewGuid(), Seed.Team);
        // One valid item and one malformed id against de-DE, fr-FR and an unknown culture: pairs
        // with the malformed id or the unknown culture come back as skipped, and only the Team
        // pairs with known languages are queued.
        request.Items.Add(new TranslationItemRequest { Store = Seed.Store, ItemId = "not-an-id" });
        request.LanguageMappings.Add(new LanguageMapping { SourceLanguage = "en", TargetLanguage = "xx-Nowhere" });
        using (Seed.As(Seed.Editor))
        {
            var answer = Seed.Answer(await controller.RequestBatchTranslation(request));
            var skipped = answer.Json["skipped"]!.Select(entry => ((string)entry["itemId"], (string)entry["targetLanguage"])).ToList();
            Assert.Contains(("not-an-id", "de-DE"), skipped);
            Assert.Contains((Seed.Team.ToString("B"), "xx-Nowhere"), skipped);
            // Waiting for the end keeps this batch from running on into later tests; an unknown
            // provider refuses the whole request with 400 instead of skipping pairs.
            await WaitForEnd((Guid)answer.Json["id"]!);

            Assert.Equal(HttpStatusCode.BadRequest,
                Seed.Answer(await controller.RequestBatchTranslation(Request("Nobody", Guid.NewGuid(), Seed.Team))).Status);
        }
    }

    [Fact]
    public async Task While_the_database_is_unavailable_the_worker_waits_its_poll_interval_between_attempts()
    {
        // The connection string points at port 1 with a one-second timeout, so polls fail; after
        // one signal and three seconds, one to four failure lines show that the worker waits
        // between attempts instead of retrying at once. The finally restores the variable so the
        // worker reaches the database again.
        var connectionString = Environment.GetEnvironmentVariable("IXROVIK_CONNECTION_STRING");
        int Failures() => host.TraceLog.Recent.Count(line => line.Contains("TranslationQueueService polling failed"));
        var before = Failures();
        Environment.SetEnvironmentVariable("IXROVIK_CONNECTION_STRING", "Data Source=127.0.0.1,1;User ID=sa;Password=x;Encrypt=false;Connect Timeout=1");
        try
        {
            host.Get<TranslationQueueService>().SignalWorkAvailable();
            await Task.Delay(3000);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXROVIK_CONNECTION_STRING", connectionString);
        }

        Assert.InRange(Failures() - before, 1, 4);
    }
}

[Collection("host")]
public class BatchManagementTests(HostFixture host)
{
    /// <summary>
    /// Arguments for the function itself rather than the controller: the given items in two
    /// languages with the Create Versions provider.
    /// </summary>
    private static BatchTranslateFunction.BatchTranslateArgs Args(params Guid[] items) => new()
    {
        Items = items.Select(id => new BatchTranslateFunction.BatchTranslateItemArg { Store = Seed.Store, ItemId = id.ToString() }).ToList(),
        SourceLanguage = "en",
        TargetLanguages = ["de-DE", "fr-FR"],
        Provider = "Create Versions"
    };

    /// <summary>
    /// The function runs without an agent while signed in as user, so that account is the batch's
    /// initiator; its answer gives the id under batchId.
    /// </summary>
    internal static async Task<Guid> Queue(HostFixture host, string user, BatchTranslateFunction.BatchTranslateArgs args)
    {
        using (Seed.As(user))
        {
            var context = new Ai.Functions.AgentFunctionCallContext { Session = host.Get<Operations.EditSessions>().GetOrAddSession(Guid.NewGuid()) };
            var result = await host.Get<IEnumerable<Ai.Functions.IAgentFunction>>().OfType<BatchTranslateFunction>().Single()
                .ExecuteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(args), "call", true, context);
            Assert.Null(result.Error);
            return Guid.Parse((string)Newtonsoft.Json.Linq.JObject.Parse(result.Json)["batchId"]!);
        }
    }

    [Fact]
    public async Task Only_the_initiator_aborts_a_pending_job_and_batch()
    {
        var controller = host.Get<TranslationController>();
        // Pausing the worker keeps both rows of the About batch Pending for the whole test.
        using (await host.PauseWorker())
        {
            var batchId = await Queue(host, Seed.Editor, Args(Seed.About));
            var rows = await host.Get<TranslationManager>().ListBatchTranslations(batchId);
            Assert.All(rows, row => Assert.Equal("Pending", row.Status));

            using (Seed.As(Seed.Editor2))
            {
                Assert.Equal(HttpStatusCode.Forbidden, Seed.Answer(await controller.AbortJob(new() { Id = rows[0].Id })).Status);
                Assert.Equal(HttpStatusCode.Forbidden, Seed.Answer(await controller.AbortBatch(new() { Id = batchId })).Status);
            }

            using (Seed.As(Seed.Editor))
            {
                // The initiator aborts one row, so the batch abort finds only the other pending
                // row, hence 1 each time, and the batch and both rows end Aborted.
                var job = Seed.Answer(await controller.AbortJob(new() { Id = rows[0].Id }));
                Assert.Equal((HttpStatusCode.OK, 1), (job.Status, (int)job.Json["AbortedJobs"]!));
                var batch = Seed.Answer(await controller.AbortBatch(new() { Id = batchId }));
                Assert.Equal((HttpStatusCode.OK, 1), (batch.Status, (int)batch.Json["AbortedJobs"]!));
            }

            Assert.Equal("Aborted", (await new TranslationBatchManager().GetBatchAsync(batchId)).Status);
            Assert.All(await host.Get<TranslationManager>().ListBatchTranslations(batchId), row => Assert.Equal("Aborted", row.Status));
        }
    }

    [Fact]
    public async Task A_retried_failed_row_runs_again_and_the_batch_completes_again()
    {
        var controller = host.Get<TranslationController>();
        var stores = host.Get<Content.Contracts.IContentStores>();
        var session = Guid.NewGuid();
        Guid batchId;
        using (Seed.As(Seed.Editor))
            batchId = (Guid)Seed.Answer(await controller.RequestBatchTranslation(BatchQueueTests.Request("AI", session, Seed.Embed, Seed.Team))).Json["id"]!;
        // Embed and Team in two languages make 4 jobs; Embed's Summary carries executable content,
        // so its two rows fail: status Error with 2 completed and 2 errors.
        var failed = await BatchQueueTests.WaitForEnd(batchId);
        Assert.Equal(("Error", 2, 2), (failed.Status, failed.CompletedJobs, failed.ErrorJobs));

        // The unsafe Summary is kept aside and replaced with plain text so the retry can succeed;
        // the finally puts it back for other tests that use Embed.
        var unsafeSummary = AiTranslationTests.Value(stores, Seed.Embed, "en", "Summary");
        await SetSummary(stores, "A widget.");
        try
        {
            var rows = await host.Get<TranslationManager>().ListBatchTranslations(batchId);
            // The jobs chosen are Embed's two failed rows plus Team's de-DE row, three in all;
            // only the two failed ones start, and the completed Team row is skipped with its
            // reason.
            var request = new RetryBatchTranslationRequest
            {
                SessionId = session,
                SourceBatchId = batchId,
                Jobs = rows.Where(row => row.ItemId == Seed.Embed || row.TargetLanguage == "de-DE").Select(row => new RetryBatchTranslationJobRequest
                {
                    Store = row.Store, SourceTranslationId = row.Id, ItemId = row.ItemId.ToString(),
                    SourceLanguage = row.SourceLanguage, TargetLanguage = row.TargetLanguage
                }).ToList()
            };
            using (Seed.As(Seed.Editor))
            {
                var answer = Seed.Answer(await controller.RetryBatchTranslation(request));
                Assert.Equal(2, answer.Json["Started"]!.Count());
                Assert.Equal("Only failed translations can be retried.", (string)answer.Json["Skipped"]!.Single()["Error"]);
            }

            // The same batch id ends again with all 4 jobs completed and no errors, and the new
            // Summary appears translated.
            var batch = await BatchQueueTests.WaitForEnd(batchId);
            Assert.Equal(("Completed", 4, 0), (batch.Status, batch.CompletedJobs, batch.ErrorJobs));
            Assert.Equal("[de-DE] A widget.", AiTranslationTests.Value(stores, Seed.Embed, "de-DE", "Summary"));
        }
        finally
        {
            await SetSummary(stores, unsafeSummary);
        }
    }

    private static async Task SetSummary(Content.Contracts.IContentStores stores, string value)
    {
        // Saves the English current version of Embed as the admin, passing the revision that was
        // loaded, and requires the save to succeed.
        var backend = stores.Resolve(Seed.Store);
        using (Seed.As(Seed.Admin))
        {
            var view = await backend.LoadForEditingAsync(new(Seed.Store, Seed.Embed, "en", Content.Contracts.VersionSelector.Current));
            Assert.IsType<Content.Contracts.MutationOutcome.Succeeded>(await backend.SaveAsync(view.Reference,
                new(new Dictionary<string, string> { ["Summary"] = value }), view.Revision));
        }
    }

    [Fact]
    public async Task A_subscribed_session_receives_the_batch_messages_until_it_unsubscribes()
    {
        var controller = host.Get<TranslationController>();
        // The follower session differs from the sessions that request the batches, so any message
        // it gets comes through the subscription.
        var follower = Guid.NewGuid();
        var batches = new List<Guid>();
        using (Seed.As(Seed.Editor))
        {
            // With the worker paused, both subscriptions are in place before any row runs; the
            // second batch is unsubscribed again at once.
            using (await host.PauseWorker())
            {
                foreach (var subscribed in new[] { true, false })
                {
                    var batchId = (Guid)Seed.Answer(await controller.RequestBatchTranslation(BatchQueueTests.Request("Create Versions", Guid.NewGuid(), Seed.Team))).Json["id"]!;
                    var subscription = new BatchSubscriptionRequest { BatchId = batchId.ToString(), SessionId = follower };
                    Assert.Equal(HttpStatusCode.OK, Seed.Answer(await controller.SubscribeToBatch(subscription)).Status);
                    if (!subscribed) Assert.Equal(HttpStatusCode.OK, Seed.Answer(controller.UnsubscribeFromBatch(subscription)).Status);
                    batches.Add(batchId);
                }
            }

            foreach (var batchId in batches) await BatchQueueTests.WaitForEnd(batchId);
        }

        // Message types sent to the follower's session audience whose JSON mentions the batch id.
        List<string> Received(Guid batchId) => Realtime.Websockets.Sent
            .Where(message => message.Audience == "session:" + follower && message.Json.Contains(batchId.ToString()))
            .Select(message => message.Type).ToList();
        // The subscribed batch gives per-row finished messages and exactly one batch-completed
        // message; the unsubscribed batch gives none.
        await BatchQueueTests.Eventually(() => Received(batches[0]).Contains("translation-batch-completed"));
        Assert.Contains("translation-finished", Received(batches[0]));
        Assert.Single(Received(batches[0]), "translation-batch-completed");
        Assert.Empty(Received(batches[1]));
    }
}
