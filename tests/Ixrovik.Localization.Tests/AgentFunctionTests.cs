/*
 * Calls the batch-translate and get-batch-status agent functions, found in the host by
 * FunctionName, and checks their JSON answers, argument errors and approval decisions. Context
 * builds a call context while signed in as the given account, and Execute signs in again as that
 * context's session account for the call. Every context with an agent uses the one static Agent
 * id, so an operation allowance granted to that id changes the approval answers for contexts built
 * afterwards.
 */
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Functions;
using Ixrovik.Localization.Translation;
using Ixrovik.Operations;
using Ixrovik.Triggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class AgentFunctionTests(HostFixture host)
{
    private static readonly Guid Agent = Guid.NewGuid();

    private IAgentFunction Function(string name) => host.Get<IEnumerable<IAgentFunction>>().Single(function => function.FunctionName == name);

    /// <summary>
    /// The edit session is fetched inside the sign-in under a fresh GUID, so each context gets its
    /// own session; agent: false leaves Agent null, which the subscribe check refuses.
    /// </summary>
    private AgentFunctionCallContext Context(string user, bool agent = true, bool supervised = false)
    {
        using (Seed.As(user))
            return new AgentFunctionCallContext
            {
                Agent = agent ? new AgentDescriptor { Id = Agent } : null,
                IsSupervisedMode = supervised,
                Session = host.Get<EditSessions>().GetOrAddSession(Guid.NewGuid())
            };
    }

    /// <summary>
    /// Null targets fall back to de-DE and fr-FR, while an explicit empty array is sent as it is;
    /// provider and subscribe go out as JSON null when not given.
    /// </summary>
    private static string Args(object items, string[] targets = null, string provider = null, bool? subscribe = null) => JsonConvert.SerializeObject(new
    {
        items, sourceLanguage = "en", targetLanguages = targets ?? ["de-DE", "fr-FR"], provider, subscribeToCompletionTrigger = subscribe
    });

    /// <summary>
    /// The id may be a GUID string or a content path; both forms are used below.
    /// </summary>
    private static object Item(string id, bool subitems = false) => new { store = Seed.Store, itemId = id, includeSubitems = subitems };

    private Task<ToolCallResult> Execute(string function, string args, AgentFunctionCallContext context)
    {
        using (Seed.As(context.Session.AccountName))
            return Function(function).ExecuteAsync(args, "call-1", true, context);
    }

    [Fact]
    public async Task Batch_translate_queues_a_row_per_item_and_language_and_wakes_the_agent_when_done()
    {
        // Expected jobs are items times languages: 8 over two target languages means four items,
        // so the about entry with includeSubitems resolves to two. The answer reports the provider
        // 'AI Translation' as 'AI'.
        var args = Args(new[] { Item(Seed.Home.ToString()), Item("/content/shared/spring-promo"), Item("/content/home/about", subitems: true) },
            provider: "AI Translation", subscribe: true);
        var result = await Execute("batch-translate", args, Context(Seed.Editor));

        Assert.Null(result.Error);
        var answer = JObject.Parse(result.Json);
        var batchId = (Guid)answer["id"]!;
        Assert.Equal((8, "AI", true), ((int)answer["expectedJobs"]!, (string)answer["provider"], (bool)answer["subscribedToCompletionTrigger"]!));
        Assert.Equal(8, (await host.Get<TranslationManager>().ListBatchTranslations(batchId)).Count);

        var batch = await BatchQueueTests.WaitForEnd(batchId);
        Assert.Equal(("Completed", 8), (batch.Status, batch.CompletedJobs));
        // The subscription is read from the concrete trigger service; its notice arrives after the
        // batch has ended, so Eventually polls for it before the batch id in the payload is
        // checked.
        var subscription = ((AgentTriggerService)host.Get<IAgentTriggerService>()).Subscriptions
            .Single(candidate => candidate.Id == (Guid)answer["completionTriggerSubscriptionId"]!);
        await BatchQueueTests.Eventually(() => subscription.Received.Count > 0);
        Assert.Equal(batchId.ToString(), (string)JObject.Parse(subscription.Received.Single())["batchId"]);

        // get-batch-status answers with PascalCase property names, unlike the camelCase ones of
        // batch-translate.
        var status = await Execute("get-batch-status", "{\"batchId\":\"" + batchId + "\"}", Context(Seed.Editor));
        var read = JObject.Parse(status.Json);
        Assert.Equal(("Completed", 8, 0, true), ((string)read["Status"], (int)read["CompletedJobs"]!, (int)read["ErrorJobs"]!, (bool)read["IsComplete"]!));
        Assert.All(read["Translations"]!, row => Assert.Equal("Completed", (string)row["Status"]));
    }

    [Fact]
    public async Task Batch_translate_returns_its_argument_errors()
    {
        var editor = Context(Seed.Editor);
        var home = new[] { Item(Seed.Home.ToString()) };
        // Runs batch-translate under the editor context unless another is given and returns only
        // the error text; StartsWith is used where the message goes on with further detail.
        async Task<string> Error(string args, AgentFunctionCallContext context = null) => (await Execute("batch-translate", args, context ?? editor)).Error;

        Assert.StartsWith("Either items is required", await Error(Args(Array.Empty<object>())));
        Assert.StartsWith("targetLanguages is required", await Error(Args(home, targets: [])));
        Assert.Equal("Invalid targetLanguage: xx-Nowhere", await Error(Args(home, targets: ["xx-Nowhere"])));
        Assert.StartsWith("Language 'es-ES' is not configured", await Error(Args(home, targets: ["es-ES"])));
        Assert.Equal("Translation provider 'Nobody' not found.", await Error(Args(home, provider: "Nobody")));
        Assert.StartsWith("Item not found (source language 'en'): /content/nowhere", await Error(Args(new[] { Item("/content/nowhere") })));
        Assert.Equal("Agent context is required when subscribeToCompletionTrigger is true.",
            await Error(Args(home, subscribe: true), Context(Seed.Editor, agent: false)));
        // An anonymous account gets a refusal about the source translation coordinate rather than
        // an item error.
        Assert.Equal("The source translation coordinate is unavailable or forbidden.", await Error(Args(home), Context(Users.AccountNames.Anonymous)));
    }

    [Fact]
    public void Approval_is_needed_in_supervised_mode_for_items_outside_the_agents_write_scope()
    {
        var function = Function("batch-translate");
        var args = Args(new[] { Item(Seed.Team.ToString()) });
        using var editor = Seed.As(Seed.Editor);

        // Without supervised mode no approval is asked. In supervised mode the Team item, outside
        // the agent's write scope, needs approval with a summary counting 1 item and the two
        // default languages, while an empty target list gives PendingApproval instead.
        Assert.Equal(ApprovalStatus.NotRequired, function.GetApprovalInfo(args, Context(Seed.Editor), true).Status);
        Assert.Equal(ApprovalStatus.PendingApproval, function.GetApprovalInfo(Args(new[] { Item(Seed.Team.ToString()) }, targets: []), Context(Seed.Editor, supervised: true), true).Status);
        var required = function.GetApprovalInfo(args, Context(Seed.Editor, supervised: true), true);
        Assert.Equal((ApprovalStatus.Required, "This will translate 1 item(s) into 2 language(s) (de-DE, fr-FR) and write changes."), (required.Status, required.Summary));

        ((OperationAllowanceStore)host.Get<IOperationAllowanceStore>()).Grant(Agent, "edit", Seed.Store, Seed.Team.ToString());
        // Granting the agent 'edit' on Team through the concrete allowance store puts the item in
        // scope, so the same supervised call needs no approval.
        Assert.Equal(ApprovalStatus.NotRequired, function.GetApprovalInfo(args, Context(Seed.Editor, supervised: true), true).Status);
    }

    [Fact]
    public async Task Get_batch_status_refuses_an_invalid_or_unknown_batch()
    {
        var editor = Context(Seed.Editor);
        // A batchId that is not a GUID is refused by its format; a well-formed GUID of no batch
        // gives 'Batch not found' with that id.
        Assert.Equal("batchId must be a GUID", (await Execute("get-batch-status", "{\"batchId\":\"x\"}", editor)).Error);
        var unknown = Guid.NewGuid().ToString();
        Assert.Equal("Batch not found: " + unknown, (await Execute("get-batch-status", "{\"batchId\":\"" + unknown + "\"}", editor)).Error);
    }
}
