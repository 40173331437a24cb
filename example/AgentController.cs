// The host's agent-runtime stand-in: calls a registered IAgentFunction by name with the request body as its JSON
// arguments, for the signed-in account, and answers its ToolCallResult (or, with ?approval=true, its ApprovalInfo).
// Query: approval=true, supervised=true (IsSupervisedMode), agentId=GUID (the calling agent), sessionId=GUID (the
// edit session; a new one when absent), callId.
using System.Net;
using System.Web.Mvc;
using Ixrovik.Ai.Functions;
using Ixrovik.Operations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ixrovik.Example
{
    public sealed class AgentController : BaseController
    {
        private readonly IEnumerable<IAgentFunction> _functions;
        private readonly EditSessions _sessions;

        public AgentController(IEnumerable<IAgentFunction> functions, EditSessions sessions)
        {
            _functions = functions;
            _sessions = sessions;
        }

        [HttpPost]
        public async Task<ActionResult> Call(string function)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var agentFunction = _functions.FirstOrDefault(candidate => candidate.FunctionName == function);
            if (agentFunction == null) return ErrorResult(HttpStatusCode.NotFound, "No agent function is named '" + function + "'.");

            var query = Request.QueryString;
            Request.InputStream.Position = 0;
            var args = new StreamReader(Request.InputStream).ReadToEnd();
            var context = new AgentFunctionCallContext
            {
                Agent = new AgentDescriptor { Id = Guid.TryParse(query["agentId"], out var agentId) ? agentId : Guid.Empty },
                IsSupervisedMode = query["supervised"] == "true",
                Session = _sessions.GetOrAddSession(Guid.TryParse(query["sessionId"], out var sessionId) ? sessionId : Guid.Empty)
            };

            object answer = query["approval"] == "true"
                ? agentFunction.GetApprovalInfo(args, context, isComplete: true)
                : await agentFunction.ExecuteAsync(args, query["callId"] ?? Guid.NewGuid().ToString("N"), isComplete: true, context, _sessions.GetUser());
            return new JsonAnswer { Json = JsonConvert.SerializeObject(answer, new StringEnumConverter()) };
        }
    }
}
