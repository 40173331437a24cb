// Stand-in for the Ixrovik host's MVC helpers: the controller base class with its JSON answers and sign-in checks,
// the JSON model binder, the PreserveNames marker, and the route constraint that matches an action by HTTP method.
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Users;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Ixrovik
{
    /// <summary>A JSON answer with its status code.</summary>
    public sealed class JsonAnswer : ActionResult
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string Json { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            var response = context.HttpContext.Response;
            response.StatusCode = (int)StatusCode;
            response.TrySkipIisCustomErrors = true;
            response.ContentType = "application/json";
            response.Write(Json);
        }
    }

    public abstract class BaseController : Controller
    {
        private static ContentSubject Subject =>
            ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>()?.Current;

        /// <summary>Signs the request's account in for the action's whole call flow: Mono's System.Web loses
        /// HttpContext.Current after an action's first await.</summary>
        protected override IAsyncResult BeginExecuteCore(AsyncCallback callback, object state)
        {
            using (Security.SignIn.As(Request.Headers[Security.SignIn.Header]))
                return base.BeginExecuteCore(callback, state);
        }

        /// <summary>Whether someone is signed in.</summary>
        protected bool IsAuthorized() => Subject is { } subject && !AccountNames.IsAnonymous(subject.UserName);

        protected bool IsAmbientAdministrator() => IsAuthorized() && Subject.IsAdministrator;

        protected ActionResult JsonResult(object data) => new JsonAnswer { Json = JsonConvert.SerializeObject(data) };

        protected ActionResult ErrorResult(HttpStatusCode status, string message, string code = null) =>
            new JsonAnswer { StatusCode = status, Json = JsonConvert.SerializeObject(new { error = message, code }) };
    }

    /// <summary>Binds an action parameter from the request's JSON body; a body that is not JSON binds null.</summary>
    public sealed class JsonModelBinderAttribute : CustomModelBinderAttribute, IModelBinder
    {
        public override IModelBinder GetBinder() => this;

        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = controllerContext.HttpContext.Request;
            request.InputStream.Position = 0;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            try
            {
                return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject(body, bindingContext.ModelType);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>Marks a type whose member names reach the browser as written.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PreserveNamesAttribute : Attribute
    {
    }
}

namespace Ixrovik.Mvc
{
    /// <summary>Matches a route only for an action of the controller that accepts the request's HTTP method.</summary>
    public sealed class MvcActionHttpMethodConstraint : IRouteConstraint
    {
        private readonly Type _controller;

        public MvcActionHttpMethodConstraint(Type controller)
        {
            _controller = controller;
        }

        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            if (routeDirection == RouteDirection.UrlGeneration) return true;
            var action = values[parameterName] as string;
            var method = httpContext.Request.HttpMethod;
            return _controller.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(candidate => string.Equals(candidate.Name, action, StringComparison.OrdinalIgnoreCase)
                    && typeof(Controller).IsAssignableFrom(candidate.DeclaringType) && candidate.DeclaringType != typeof(Controller))
                .Any(candidate => Accepts(candidate, method));
        }

        private static bool Accepts(MethodInfo action, string method)
        {
            var verbs = action.GetCustomAttributes<ActionMethodSelectorAttribute>(true).ToList();
            return verbs.Count == 0
                || verbs.OfType<HttpGetAttribute>().Any() && string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                || verbs.OfType<HttpPostAttribute>().Any() && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
        }
    }
}
