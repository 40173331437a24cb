/*
 * Exercises the durable queue directly while the background worker is held paused, so each test
 * claims, completes, fails and aborts rows itself. Each test queues a fresh batch and keeps only
 * that batch's claimed rows, because a claim can take up to 10 rows from any batch. The first two
 * tests abort their batch at the end so later claims do not pick up its leftover rows.
 */
using Ixrovik.Localization.Translation;
using Ixrovik.Triggers;
using Xunit;

namespace Ixrovik.Localization.Tests;

/// <summary>The rules of the durable queue, with the queue worker paused and the test as the worker.</summary>
[Collection("host")]
public class QueueRuleTests(HostFixture host)
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Each item gets one row per target language, so two items make four rows and one item makes
    /// two.
    /// </summary>
    private Task<Guid> Queue(params Guid[] items) => BatchManagementTests.Queue(host, Seed.Editor, new BatchTranslateFunction.BatchTranslateArgs
    {
        Items = items.Select(id => new BatchTranslateFunction.BatchTranslateItemArg { Store = Seed.Store, ItemId = id.ToString() }).ToList(),
        SourceLanguage = "en",
        TargetLanguages = ["de-DE", "fr-FR"],
        Provider = "Create Versions"
    });

    /// <summary>
    /// Claims as the given worker with the given per-batch cap and heartbeat lifetime, passing the
    /// live worker names through unchanged.
    /// </summary>
    private async Task<List<TranslationRecord>> Claim(string worker, Guid batchId, int maxPerBatch, TimeSpan ttl, params string[] live) =>
        (await host.Get<TranslationQueueManager>().ClaimAvailableRowsAsync(worker, 10, maxPerBatch, ttl, live)).Where(row => row.BatchId == batchId).ToList();

    [Fact]
    public async Task Claims_keep_the_per_batch_limit_and_a_row_whose_heartbeat_expired_is_claimed_again()
    {
        var queue = host.Get<TranslationQueueManager>();
        using (await host.PauseWorker())
        {
            var batchId = await Queue(Seed.About, Seed.Team);
            // With a cap of 2 the first claim takes two of the four rows. A second worker then
            // gets none of this batch while worker-a still holds its two.
            var first = await Claim("worker-a", batchId, 2, Ttl, "worker-a");
            Assert.Equal(2, first.Count);
            Assert.Empty(await Claim("worker-b", batchId, 2, Ttl, "worker-a", "worker-b"));

            await Task.Delay(50);
            // A zero lifetime makes every held heartbeat expired after the short delay. All four
            // rows come back to worker-b, so a cap of 0 sets no per-batch limit.
            var reclaimed = await Claim("worker-b", batchId, 0, TimeSpan.Zero, "worker-a", "worker-b");
            Assert.Equal(4, reclaimed.Count);
            // Ownership moves with the reclaim: a heartbeat from the former owner is refused, and
            // one from the new owner is accepted.
            Assert.False(await queue.TouchHeartbeatAsync(first[0].Id, "worker-a"));
            Assert.True(await queue.TouchHeartbeatAsync(first[0].Id, "worker-b"));
            await queue.AbortBatchAsync(batchId, Seed.Editor);
        }
    }

    [Fact]
    public async Task An_aborted_row_is_not_completed()
    {
        var queue = host.Get<TranslationQueueManager>();
        using (await host.PauseWorker())
        {
            var batchId = await Queue(Seed.Team);
            var row = (await Claim("worker-a", batchId, 1, Ttl, "worker-a")).Single();
            // Aborting a claimed row affects one row. The worker's later completion then returns
            // null, and a second abort affects none.
            Assert.Equal(1, await queue.AbortJobAsync(row.Id, Seed.Editor));

            Assert.Null(await queue.MarkCompletedAsync(row.Id, "worker-a", null, "done", 0m));
            Assert.True(await queue.IsAbortedAsync(row.Id));
            Assert.Equal(0, await queue.AbortJobAsync(row.Id, Seed.Editor));
            await queue.AbortBatchAsync(batchId, Seed.Editor);
        }
    }

    [Fact]
    public async Task A_batch_completes_once()
    {
        var queue = host.Get<TranslationQueueManager>();
        var triggers = host.Get<IAgentTriggerService>();
        using (await host.PauseWorker())
        {
            var batchId = await Queue(Seed.Team);
            // The subscription's filter names this batch, so only its completion counts.
            var subscription = await triggers.SubscribeAsync(Guid.NewGuid(), "translation-batch-completed", "{\"batchId\":\"" + batchId + "\"}");
            var rows = await Claim("worker-a", batchId, 0, Ttl, "worker-a");
            await queue.MarkCompletedAsync(rows[0].Id, "worker-a", null, null, 0.5m);
            // With one of the two rows still open, the completion check must not fire the trigger.
            await BatchNotificationManager.Shared.CheckBatchCompletion(batchId);
            Assert.Empty(subscription.Received);

            await queue.MarkErrorAsync(rows[1].Id, "worker-a", "failed");
            // After the last row ends in error, three concurrent checks must yield one
            // notification between them. The batch then reads Error, with 1 completed, 1 error,
            // and the completed row's cost of 0.5 as its total.
            await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => BatchNotificationManager.Shared.CheckBatchCompletion(batchId)));

            Assert.Single(subscription.Received);
            var batch = await new TranslationBatchManager().GetBatchAsync(batchId);
            Assert.Equal(("Error", 1, 1, 0.5m), (batch.Status, batch.CompletedJobs, batch.ErrorJobs, batch.TotalCost));
        }
    }
}
