/*
 * Composing the host through the shared fixture must leave both translation controllers and the
 * two agent functions resolvable, and both controller route patterns in the global route table.
 */
using System.Web.Routing;
using Ixrovik.Ai.Functions;
using Ixrovik.Localization.Translation;
using Xunit;

namespace Ixrovik.Localization.Tests;

[Collection("host")]
public class CompositionTests(HostFixture host)
{
    [Fact]
    public void Init_maps_the_routes_and_the_container_resolves_the_controllers_and_agent_functions()
    {
        Assert.NotNull(host.Get<TranslationController>());
        Assert.NotNull(host.Get<TranslationSettingsController>());
        // Function names are sorted before comparing, so the order in which the container returns
        // them does not matter.
        Assert.Equal(new[] { "batch-translate", "get-batch-status" },
            host.Get<IEnumerable<IAgentFunction>>().Select(function => function.FunctionName).OrderBy(name => name));

        var urls = RouteTable.Routes.OfType<Route>().Select(route => route.Url).ToList();
        Assert.Contains("ixrovik/translation/{action}", urls);
        Assert.Contains("ixrovik/translation-settings/{action}", urls);
    }
}
