// Stand-in for small services of the Ixrovik host platform: the trace log, the service locator, account names,
// utilities, the connection-string setting, the system content scope and the sign-in, export filters, cluster
// registry, agent allowances and triggers, and realtime messages (recorded and written to the trace log).
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Ixrovik
{
    public interface ITraceLog
    {
        void Debug(string message, Exception exception = null);
        void Info(string message, Exception exception = null);
        void Warn(string message, Exception exception = null);
        void Error(string message, Exception exception = null);
        void Debug<T>(string message, Exception exception = null);
        void Info<T>(string message, Exception exception = null);
        void Warn<T>(string message, Exception exception = null);
        void Error<T>(string message, Exception exception = null);
    }

    /// <summary>Writes trace lines to a file (when one is given) and keeps the recent ones in memory.</summary>
    public sealed class TraceLog : ITraceLog
    {
        private readonly string _path;
        private readonly ConcurrentQueue<string> _recent = new ConcurrentQueue<string>();

        public TraceLog(string path = null)
        {
            _path = path;
        }

        public IEnumerable<string> Recent => _recent;

        private void Write(string level, string source, string message, Exception exception)
        {
            var line = $"{DateTime.UtcNow:O} {level} {source}: {message}{(exception == null ? "" : " | " + exception)}";
            _recent.Enqueue(line);
            while (_recent.Count > 2000 && _recent.TryDequeue(out _))
            {
            }

            if (_path != null)
                lock (_recent)
                    File.AppendAllText(_path, line + Environment.NewLine);
        }

        public void Debug(string message, Exception exception = null) => Write("DEBUG", "-", message, exception);
        public void Info(string message, Exception exception = null) => Write("INFO", "-", message, exception);
        public void Warn(string message, Exception exception = null) => Write("WARN", "-", message, exception);
        public void Error(string message, Exception exception = null) => Write("ERROR", "-", message, exception);
        public void Debug<T>(string message, Exception exception = null) => Write("DEBUG", typeof(T).Name, message, exception);
        public void Info<T>(string message, Exception exception = null) => Write("INFO", typeof(T).Name, message, exception);
        public void Warn<T>(string message, Exception exception = null) => Write("WARN", typeof(T).Name, message, exception);
        public void Error<T>(string message, Exception exception = null) => Write("ERROR", typeof(T).Name, message, exception);
    }
}

namespace Ixrovik.DependencyInjection
{
    public static class ServiceLocator
    {
        public static IServiceProvider ServiceProvider { get; set; }
    }
}

namespace Ixrovik.Users
{
    public static class AccountNames
    {
        public const string Anonymous = "extranet\\Anonymous";

        public static bool IsAnonymous(string userName) =>
            string.IsNullOrWhiteSpace(userName)
            || string.Equals(userName.Substring(userName.LastIndexOf('\\') + 1), "Anonymous", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Ixrovik.Services
{
    /// <summary>The platform database's connection string: the "Ixrovik" connection string of the configuration,
    /// else the app setting "Ixrovik.ConnectionString", else the environment variable IXROVIK_CONNECTION_STRING.</summary>
    public static class IxrovikConnectionStringResolver
    {
        public static string GetConnectionString() =>
            ConfigurationManager.ConnectionStrings["Ixrovik"]?.ConnectionString
            ?? ConfigurationManager.AppSettings["Ixrovik.ConnectionString"]
            ?? Environment.GetEnvironmentVariable("IXROVIK_CONNECTION_STRING")
            ?? throw new InvalidOperationException("No connection string is configured for the Ixrovik database.");
    }
}

namespace Ixrovik.Security
{
    /// <summary>While entered, content access checks that name no subject pass, as for the platform itself.</summary>
    public static class SystemContentScope
    {
        private static readonly AsyncLocal<bool> Slot = new AsyncLocal<bool>();

        public static bool IsActive => Slot.Value;

        public static IDisposable Enter() => new AmbientScope<bool>(Slot, true);
    }

    /// <summary>The sign-in stand-in: the signed-in account is named by the request header X-Ixrovik-User,
    /// or set for a call flow with <see cref="As"/>; with neither, the caller is anonymous.</summary>
    public static class SignIn
    {
        public const string Header = "X-Ixrovik-User";
        private static readonly AsyncLocal<string> Slot = new AsyncLocal<string>();

        public static string CurrentName
        {
            get
            {
                if (Slot.Value != null) return Slot.Value;
                try
                {
                    return System.Web.HttpContext.Current?.Request.Headers[Header];
                }
                catch (System.Web.HttpException)
                {
                    return null;
                }
            }
        }

        public static IDisposable As(string userName) => new AmbientScope<string>(Slot, userName);
    }
}

namespace Ixrovik.Utils
{
    public static class ContentIdFormat
    {
        public static string Braced(Guid id) => id.ToString("B").ToUpperInvariant();
    }

    public static class GuidExtensions
    {
        public static string Braced(this Guid id) => ContentIdFormat.Braced(id);
    }

    public class SqlRetryHelper
    {
        private readonly ITraceLog _traceLog;

        public SqlRetryHelper(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <summary>Runs the call again, up to three times, when SQL Server chose it as a deadlock victim.</summary>
        public async Task<T> ExecuteWithDeadlockRetryAsync<T>(Func<Task<T>> call)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await call();
                }
                catch (SqlException exception) when (exception.Number == 1205 && attempt < 3)
                {
                    _traceLog?.Warn<SqlRetryHelper>("Deadlock, attempt " + attempt + "; retrying.");
                    await Task.Delay(100 * attempt);
                }
            }
        }
    }

    public static class JsonCleaner
    {
        /// <summary>Trims the text around the outermost JSON object or array.</summary>
        public static string CleanupJson(string text, out bool changed)
        {
            var start = text?.IndexOfAny(new[] { '{', '[' }) ?? -1;
            var end = text?.LastIndexOfAny(new[] { '}', ']' }) ?? -1;
            var cleaned = start >= 0 && end > start ? text.Substring(start, end - start + 1) : text;
            changed = !string.Equals(cleaned, text, StringComparison.Ordinal);
            return cleaned;
        }

        public static string RemoveMarkdownCodeBlock(string text) =>
            text == null ? null : Regex.Replace(text.Trim(), @"^```[a-zA-Z]*\s*|\s*```$", string.Empty);
    }

    public static class LanguageUtils
    {
        public static string GetLanguageEnglishName(string code)
        {
            try
            {
                return CultureInfo.GetCultureInfo(code).EnglishName;
            }
            catch (CultureNotFoundException)
            {
                return code;
            }
        }
    }

    public static class Helper
    {
        /// <summary>The icon of an item's content type, as a theme path.</summary>
        public static string GetItemIcon(ContentRef reference, bool humanized = false)
        {
            var backend = ContractRowReads.Stores?.Resolve(reference.StoreId);
            var item = backend?.Item(reference.ItemId);
            return item == null ? null : backend.TypeNamed(item.Type)?.Icon;
        }
    }
}

namespace Ixrovik.Content.Readings
{
    public static class ListingBridge
    {
        public static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();
    }
}

namespace Ixrovik.Export
{
    public sealed class ExportItemCoordinate
    {
        public ExportItemCoordinate(string store, Guid id, string language, int version, string path)
        {
            Store = store;
            Id = id;
            Language = language;
            Version = version;
            Path = path;
        }

        public string Store { get; }
        public Guid Id { get; }
        public string Language { get; }
        public int Version { get; }
        public string Path { get; }
    }

    public interface IItemExportFilter
    {
        bool ShouldSkip(ExportItemCoordinate coordinate);
    }

    /// <summary>The host's configured export exclusion: items at or under the given paths.</summary>
    public sealed class ExcludedPathsExportFilter : IItemExportFilter
    {
        private readonly string[] _paths;

        public ExcludedPathsExportFilter(params string[] paths)
        {
            _paths = paths;
        }

        public bool ShouldSkip(ExportItemCoordinate coordinate) => _paths.Any(path =>
            coordinate.Path != null && (string.Equals(coordinate.Path, path, StringComparison.OrdinalIgnoreCase)
                || coordinate.Path.StartsWith(path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
    }

    public static class ItemExportTraversal
    {
        public static bool ShouldSkipCoordinate(ExportItemCoordinate coordinate, IEnumerable<IItemExportFilter> filters) =>
            (filters ?? Enumerable.Empty<IItemExportFilter>()).Any(filter => filter.ShouldSkip(coordinate));
    }
}

namespace Ixrovik.Cluster
{
    public sealed class ClusterInstance
    {
        public string InstanceId { get; set; }
    }

    public interface IClusterRegistryStore
    {
        IReadOnlyList<ClusterInstance> GetLiveInstances(TimeSpan heartbeatTtl);
    }

    public sealed class ClusterOptions
    {
        public string InstanceId { get; set; }
        public TimeSpan? InstanceHeartbeatTtl { get; set; }
    }

    public sealed class ClusterRuntime
    {
        public ClusterOptions Options { get; set; } = new ClusterOptions();
    }

    /// <summary>Lets background work run only while the database it needs is set up and an operator has not paused it.</summary>
    public sealed class DatabaseBackedBackgroundWorkGate
    {
        private readonly ITraceLog _traceLog;
        private readonly ConcurrentDictionary<string, DateTime> _waiting = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, bool> _paused = new ConcurrentDictionary<string, bool>();

        public DatabaseBackedBackgroundWorkGate(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public void Pause(string worker) => _paused[worker] = true;

        public void Resume(string worker) => _paused.TryRemove(worker, out _);

        public bool CanRun(string worker, IEnumerable<string> tables) =>
            !_paused.ContainsKey(worker) && (!_waiting.TryGetValue(worker, out var since) || DateTime.UtcNow - since > TimeSpan.FromSeconds(30));

        /// <summary>A missing table (SQL error 208) means the database is not set up yet: the worker waits.</summary>
        public bool TryHandleSetupException(string worker, Exception exception, IEnumerable<string> tables)
        {
            if (!(exception is SqlException sql && sql.Number == 208)) return false;
            _waiting[worker] = DateTime.UtcNow;
            _traceLog.Warn<DatabaseBackedBackgroundWorkGate>(worker + " waits for its tables: " + string.Join(", ", tables));
            return true;
        }

        public void LogUnexpectedException(string worker, Exception exception) =>
            _traceLog.Error<DatabaseBackedBackgroundWorkGate>(worker + " failed", exception);
    }
}

namespace Ixrovik.Agents.Allowances
{
    /// <summary>What an agent was allowed to do, by operation and item.</summary>
    public interface IOperationAllowanceStore
    {
        bool IsAllowed(Guid agentId, string operation, string store, string itemId);
    }

    public sealed class OperationAllowanceStore : IOperationAllowanceStore
    {
        private readonly ConcurrentDictionary<string, bool> _grants = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static string Key(Guid agentId, string operation, string store, string itemId) =>
            agentId + "|" + operation + "|" + store + "|" + Guid.Parse(itemId).ToString("D");

        public void Grant(Guid agentId, string operation, string store, string itemId) => _grants[Key(agentId, operation, store, itemId)] = true;

        public bool IsAllowed(Guid agentId, string operation, string store, string itemId) =>
            Guid.TryParse(itemId, out _) && _grants.ContainsKey(Key(agentId, operation, store, itemId));
    }
}

namespace Ixrovik.Triggers
{
    public sealed class AgentTriggerSubscription
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public string Trigger { get; set; }
        public string FilterJson { get; set; }
        public List<string> Received { get; } = new List<string>();
    }

    public interface IAgentTriggerService
    {
        Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string trigger, string filterJson);
        Task UnsubscribeAsync(Guid subscriptionId);
        Task PublishAsync(string trigger, string eventJson);
    }

    /// <summary>Agent trigger subscriptions; an event reaches each subscription whose filter its fields match.</summary>
    public sealed class AgentTriggerService : IAgentTriggerService
    {
        private readonly ConcurrentDictionary<Guid, AgentTriggerSubscription> _subscriptions = new ConcurrentDictionary<Guid, AgentTriggerSubscription>();

        public IEnumerable<AgentTriggerSubscription> Subscriptions => _subscriptions.Values;

        public Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string trigger, string filterJson)
        {
            var subscription = new AgentTriggerSubscription { Id = Guid.NewGuid(), AgentId = agentId, Trigger = trigger, FilterJson = filterJson };
            _subscriptions[subscription.Id] = subscription;
            return Task.FromResult(subscription);
        }

        public Task UnsubscribeAsync(Guid subscriptionId)
        {
            _subscriptions.TryRemove(subscriptionId, out _);
            return Task.CompletedTask;
        }

        public Task PublishAsync(string trigger, string eventJson)
        {
            var data = Newtonsoft.Json.Linq.JObject.Parse(eventJson);
            foreach (var subscription in _subscriptions.Values.Where(candidate => candidate.Trigger == trigger))
            {
                var filter = string.IsNullOrWhiteSpace(subscription.FilterJson)
                    ? new Newtonsoft.Json.Linq.JObject()
                    : Newtonsoft.Json.Linq.JObject.Parse(subscription.FilterJson);
                if (filter.Properties().All(property => string.Equals((string)data[property.Name], (string)property.Value, StringComparison.OrdinalIgnoreCase)))
                    lock (subscription.Received)
                        subscription.Received.Add(eventJson);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Ixrovik.Realtime
{
    public interface IRealtimeIdentityFrame
    {
        IEnumerable<string> FrameStores { get; }
        object IdentityFrame();
    }

    public class Message
    {
        public string Type { get; set; }
        public object Payload { get; set; }
    }

    public sealed class SentMessage
    {
        public string Audience { get; set; }
        public string Type { get; set; }
        public string Json { get; set; }
    }

    /// <summary>The editors' realtime channel: every message is recorded and written to the trace log.</summary>
    public static class Websockets
    {
        private static readonly ConcurrentQueue<SentMessage> Log = new ConcurrentQueue<SentMessage>();

        public static IReadOnlyList<SentMessage> Sent => Log.ToList();

        private static void Record(string audience, string type, object payload)
        {
            var sent = new SentMessage { Audience = audience, Type = type, Json = JsonConvert.SerializeObject(payload) };
            Log.Enqueue(sent);
            while (Log.Count > 5000 && Log.TryDequeue(out _))
            {
            }

            ServiceLocator.ServiceProvider?.GetService<ITraceLog>()?.Debug("realtime " + audience + " " + type + " " + sent.Json);
        }

        private static string Page(ItemDescriptor item) => item == null ? "page:" : $"page:{item.Database}/{item.Id:D}/{item.Language}";

        public static void BroadcastMessageToEveryoneWithReadAccessToItem(string type, object payload, ItemDescriptor item) =>
            Record("readers-of-" + Page(item), type, payload);

        public static bool BroadcastMessageToUsersOnPage(Message message, ItemDescriptor page)
        {
            Record(Page(page), message.Type, message.Payload);
            return true;
        }

        public static void SendMessageToSession(string sessionId, Message message) => Record("session:" + sessionId, message.Type, message.Payload);
    }
}

// Namespaces the module imports without using a type from them.
namespace Ixrovik.Audit { internal static class Namespace { } }
namespace Ixrovik.Content.Editor { internal static class Namespace { } }
namespace Ixrovik.Core { internal static class Namespace { } }
namespace Ixrovik.DataViews { internal static class Namespace { } }
namespace Ixrovik.Extensions { internal static class Namespace { } }
namespace Ixrovik.Install.Packages { internal static class Namespace { } }
namespace Ixrovik.Media { internal static class Namespace { } }
namespace Ixrovik.Models { internal static class Namespace { } }
namespace Ixrovik.Persistence { internal static class Namespace { } }
namespace Ixrovik.Search { internal static class Namespace { } }
namespace Ixrovik.Server.Web.Mvc { internal static class Namespace { } }
namespace Ixrovik.Settings.Extensions { internal static class Namespace { } }
