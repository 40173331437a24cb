// Stand-in for the Ixrovik host's AI layer (Ixrovik.Ai*): models and the default agent profile from the settings
// stand-in, payload captures, the agent-function base, and a chat client whose "model" computes its answer from the
// request: a translation request gets each field value marked with the target locale, in the JSON envelope the
// request asks for; any other request gets a short name made from the prompt. It reports a cost per character.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai
{
    public sealed class AiModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal PricePerThousandCharacters { get; set; }
    }

    public interface IAiModelResolver
    {
        AiModel GetModel(Guid id);
    }

    public sealed class AgentProfile
    {
        public string Name { get; set; }
        public Guid? Model { get; set; }

        [JsonIgnore]
        internal IAiModelResolver Models { get; set; }

        public AiModel GetModel() => Model is { } id ? Models?.GetModel(id) : null;
    }

    public static class AiHelper
    {
        public static AgentProfile GetDefaultAgentProfile() =>
            ServiceLocator.ServiceProvider?.GetService<IAiModelStore>()?.DefaultAgentProfile();
    }

    /// <summary>The last request and response of each AI job, in memory.</summary>
    public static class PayloadDebugStore
    {
        private static readonly ConcurrentDictionary<Guid, string> Payloads = new ConcurrentDictionary<Guid, string>();
        private static readonly ConcurrentDictionary<Guid, string> Responses = new ConcurrentDictionary<Guid, string>();

        public static void Clear(Guid jobId)
        {
            Payloads.TryRemove(jobId, out _);
            Responses.TryRemove(jobId, out _);
        }

        public static void StorePayload(Guid jobId, string payload) => Payloads[jobId] = payload;

        public static void StoreResponse(Guid jobId, string response) => Responses[jobId] = response;

        public static string GetLastPayload(Guid jobId) => Payloads.TryGetValue(jobId, out var payload) ? payload : null;

        public static string GetLastResponse(Guid jobId) => Responses.TryGetValue(jobId, out var response) ? response : null;
    }
}

namespace Ixrovik.Ai.Clients
{
    public class ChatMessage
    {
        public string Role { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
    }

    public class GptResponse
    {
        public string Content { get; set; }
        public string Error { get; set; }
        public decimal? ReportedCost { get; set; }
    }

    public class ArrayItems
    {
        public string type { get; set; }
        public Dictionary<string, GptFunctionParameter> properties { get; set; }
    }

    public class GptFunctionParameter
    {
        public string type { get; set; }
        public string description { get; set; }
        public ArrayItems items { get; set; }
    }

    public class GptFunctionParameters
    {
        public string type { get; set; }
        public Dictionary<string, GptFunctionParameter> properties { get; set; }
        public List<string> required { get; set; }
    }

    public class ChatGptApiClient
    {
        private static readonly Regex TargetLocale = new Regex(@"target locale is ([A-Za-z]{2,3}(?:-[A-Za-z0-9]+)*)");
        private readonly AiModel _model;
        private readonly ITraceLog _traceLog;

        private ChatGptApiClient(AiModel model, ITraceLog traceLog)
        {
            _model = model;
            _traceLog = traceLog;
        }

        public static ChatGptApiClient Create(AiModel model, ITraceLog traceLog) => model == null ? null : new ChatGptApiClient(model, traceLog);

        public async Task<GptResponse> GetResponse(AiModel model, List<ChatMessage> messages, List<GptFunctionParameters> functions = null,
            Func<GptResponse, Task> streamCallback = null, int? maximumAnswerLength = null, bool callback429 = false,
            bool useResponsesApi = false, CancellationToken cancellationToken = default, Guid? jobKey = null)
        {
            var payload = JsonConvert.SerializeObject(new { model = (model ?? _model).Name, messages, max_tokens = maximumAnswerLength });
            if (jobKey is { } job) PayloadDebugStore.StorePayload(job, payload);
            var system = string.Join("\n", messages.Where(message => message.Role == "system").Select(message => message.Content));
            var user = messages.LastOrDefault(message => message.Role == "user")?.Content ?? string.Empty;

            var content = Translate(user, system) ?? Name(user);
            if (maximumAnswerLength is { } tokens && content.Length > tokens * 4) content = content.Substring(0, tokens * 4);
            var response = new GptResponse
            {
                Content = content,
                ReportedCost = (model ?? _model).PricePerThousandCharacters * (payload.Length + content.Length) / 1000m
            };
            _traceLog?.Debug<ChatGptApiClient>("chat model " + (model ?? _model).Name + " answered " + content.Length + " characters");
            if (streamCallback != null) await streamCallback(response);
            return response;
        }

        /// <summary>A translation request: its fields with each value marked with the target locale.</summary>
        private static string Translate(string user, string system)
        {
            JArray fields;
            try
            {
                fields = JArray.Parse(user);
            }
            catch (JsonException)
            {
                return null;
            }

            var locale = TargetLocale.Match(system) is { Success: true } match ? match.Groups[1].Value : "translated";
            return new JObject
            {
                ["result"] = new JArray(fields.OfType<JObject>().Select(field => new JObject
                {
                    ["FieldId"] = field["FieldId"],
                    ["ItemId"] = field["ItemId"],
                    ["FieldValue"] = "[" + locale + "] " + (string)field["FieldValue"]
                }))
            }.ToString(Formatting.None);
        }

        /// <summary>Any other request: a short name from the last item named and the target languages in the prompt.</summary>
        private static string Name(string user)
        {
            var item = Regex.Matches(user, @"^\s*- (.+)$", RegexOptions.Multiline).Cast<Match>().Select(match => match.Groups[1].Value.Trim())
                .FirstOrDefault(line => line != "(unspecified)");
            var targets = Regex.Match(user, @"Target languages: (.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
            var subject = item?.Split('/').LastOrDefault() ?? "Content";
            return "\"" + subject + " translation (" + targets + ").\"";
        }
    }
}

namespace Ixrovik.Ai.Functions
{
    public enum ApprovalStatus
    {
        NotRequired,
        PendingApproval,
        Required
    }

    public class ApprovalInfo
    {
        public ApprovalStatus Status { get; set; }
        public string Summary { get; set; }
        public string RiskLevel { get; set; }
    }

    public class ToolCallResult
    {
        public string Error { get; set; }
        public string Message { get; set; }
        public string Json { get; set; }
    }

    public class AgentDescriptor
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class AgentFunctionCallContext
    {
        public AgentDescriptor Agent { get; set; }
        public bool IsSupervisedMode { get; set; }
        public EditSession Session { get; set; }
    }

    public interface IAgentFunction
    {
        string FunctionName { get; }
        string Description { get; }
        string DefaultFolderName { get; }
        Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context);
        Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null);
        ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete);
    }

    public abstract class BaseAgentFunction : IAgentFunction
    {
        private readonly IOperationAllowanceStore _allowances;

        protected BaseAgentFunction(ITraceLog traceLog, IOperationAllowanceStore allowanceStore = null)
        {
            TraceLog = traceLog;
            _allowances = allowanceStore;
        }

        protected ITraceLog TraceLog { get; }

        public abstract string FunctionName { get; }
        public abstract string Description { get; }
        public abstract string DefaultFolderName { get; }
        public abstract Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context);
        public abstract Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null);

        public virtual ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete) =>
            new ApprovalInfo { Status = ApprovalStatus.NotRequired };

        /// <summary>The arguments as <typeparamref name="T"/>; null when they are not valid JSON for it.</summary>
        protected T ParseFunctionArgs<T>(string args) where T : class
        {
            try
            {
                return string.IsNullOrWhiteSpace(args) ? null : JsonConvert.DeserializeObject<T>(args);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Whether the agent was allowed the operation on the item, so it needs no approval.</summary>
        protected bool IsInAgentWriteScope(AgentFunctionCallContext context, string itemId, string store, string operation) =>
            context?.Agent != null && _allowances?.IsAllowed(context.Agent.Id, operation, store, itemId) == true;
    }
}
