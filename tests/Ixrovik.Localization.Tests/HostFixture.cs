/*
 * Builds one host that every test in the "host" collection shares. It starts a database process
 * from the stubs folder on a free port with the module's SQL script and points the connection
 * string variable at it. It then composes the container from the example seed and the module's
 * ServicesConfigurator, publishes the provider through ServiceLocator, and runs Init. Parallel
 * test runs are switched off for the whole assembly because the route table, ServiceLocator, the
 * environment variable and the database are process-wide. Seed gives tests the seeded names and
 * ids, and turns an action result into a status and parsed JSON.
 */
using System.Diagnostics;
using System.Net;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Localization;
using Ixrovik.Security;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrovik.Localization.Tests;

/// <summary>
/// The module as the host composes it: the SQL Server stand-in on a free port with the module's schema, the host
/// stand-ins from the example's seed, ServicesConfigurator, the service locator, then Init.
/// </summary>
public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder that holds the solution file;
    /// every path the fixture opens is relative to it.
    /// </summary>
    public static readonly string Root = FindRoot();
    private readonly Process _sqlServer;

    public HostFixture()
    {
        var server = Path.Combine(Root, "stubs/SqlServer/bin/Debug/net10.0/Ixrovik.SqlServer.dll");
        _sqlServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" 0 \"{Path.Combine(Root, "src/Sql/Ixrovik.Localization.sql")}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        // The server process must print "port=N" as its first output line, and reading that line
        // blocks until it does. Any other first line, or the stream closing first, fails the whole
        // fixture.
        var line = _sqlServer.StandardOutput.ReadLine();
        if (line?.StartsWith("port=") != true) throw new InvalidOperationException("The SQL Server stand-in did not start: " + line);
        Environment.SetEnvironmentVariable("IXROVIK_CONNECTION_STRING",
            $"Data Source=127.0.0.1,{line.Substring("port=".Length)};Initial Catalog=Ixrovik;User ID=sa;Password=x;Encrypt=false");

        var services = new ServiceCollection();
        // Order matters: host services first, then the module's registrations, then the built
        // provider is published to ServiceLocator so it is set before Init runs.
        services.AddIxrovikHost(File.ReadAllText(Path.Combine(Root, "example/seed.json")), TraceLog);
        new ServicesConfigurator().Configure(services);
        Services = services.BuildServiceProvider();
        ServiceLocator.ServiceProvider = Services;
        new Init().Process(null);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so this same log is already set when
    /// the constructor hands it to AddIxrovikHost; tests read its Recent lines.
    /// </summary>
    public TraceLog TraceLog { get; } = new TraceLog();

    public IServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Holds the queue worker, as an operator would, until the scope ends.</summary>
    public async Task<IDisposable> PauseWorker()
    {
        // Pauses the polling worker under QueueWorker's name and waits 500 ms before returning.
        // Disposing the result resumes it and signals the queue service that work is available.
        var gate = Get<Cluster.DatabaseBackedBackgroundWorkGate>();
        gate.Pause(QueueWorker);
        await Task.Delay(500);
        return new Resume(() =>
        {
            gate.Resume(QueueWorker);
            Get<Translation.TranslationQueueService>().SignalWorkAvailable();
        });
    }

    private const string QueueWorker = "TranslationQueueService polling";

    private sealed class Resume(Action resume) : IDisposable
    {
        public void Dispose() => resume();
    }

    private static string FindRoot()
    {
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        // Reaching the filesystem root without finding the solution file leaves null, which the
        // throw below reports.
        while (directory != null && !File.Exists(Path.Combine(directory, "Ixrovik.Localization.sln")))
            directory = Path.GetDirectoryName(directory);
        return directory ?? throw new InvalidOperationException("The repository root was not found.");
    }

    public void Dispose()
    {
        try
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so disposing does not fail.
            _sqlServer.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// Names and ids shared by the tests: the store name, domain-qualified user names, and ids of items
/// in the seeded store.
/// </summary>
public static class Seed
{
    public const string Store = "master";
    public const string Admin = "ixrovik\\admin";
    public const string Editor = "ixrovik\\editor";
    public const string Editor2 = "ixrovik\\editor2";
    public const string Reviewer = "ixrovik\\reviewer";
    public static readonly Guid Content = new("10000000-0000-0000-0000-000000000001");
    public static readonly Guid Home = new("10000000-0000-0000-0000-000000000002");
    public static readonly Guid About = new("10000000-0000-0000-0000-000000000003");
    public static readonly Guid Team = new("10000000-0000-0000-0000-000000000004");
    public static readonly Guid Campaign = new("10000000-0000-0000-0000-000000000005");
    public static readonly Guid Embed = new("10000000-0000-0000-0000-000000000006");
    public static readonly Guid Archive = new("10000000-0000-0000-0000-000000000007");
    public static readonly Guid Promo = new("10000000-0000-0000-0000-000000000009");

    /// <summary>
    /// Signs the user in until the returned scope is disposed; without it the controllers treat
    /// calls as anonymous and answer 401.
    /// </summary>
    public static IDisposable As(string user) => SignIn.As(user);

    /// <summary>The status and JSON of an action's answer.</summary>
    public static (HttpStatusCode Status, JToken Json) Answer(System.Web.Mvc.ActionResult result) => result switch
    {
        JsonAnswer answer => (answer.StatusCode, JToken.Parse(answer.Json)),
        System.Web.Mvc.HttpStatusCodeResult status => ((HttpStatusCode)status.StatusCode, null),
        _ => throw new InvalidOperationException("Unexpected answer " + result)
    };
}
