// The example host's application: it composes the module as the Ixrovik platform does (see README, "Example host").
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Example
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            var site = HttpRuntime.AppDomainAppPath;
            var logs = Path.Combine(site, "logs");
            // The trace log created below gets a file in this folder, so the folder is made first.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(logs);

            var services = new ServiceCollection();
            services.AddIxrovikHost(File.ReadAllText(Path.Combine(site, "seed.json")), new TraceLog(Path.Combine(logs, "trace.log")));
            new ServicesConfigurator().Configure(services);
            // Registered so that MVC's resolver, set below, can build the controller with its
            // functions and sessions injected.
            services.AddTransient<AgentController>();
            var provider = services.BuildServiceProvider();

            // Both the static locator and MVC's resolver are set before Init runs and before any
            // request is served. Classes such as BatchNotificationManager read
            // ServiceLocator.ServiceProvider directly.
            ServiceLocator.ServiceProvider = provider;
            DependencyResolver.SetResolver(new ServiceProviderResolver(provider));

            // The host's agent-runtime stand-in (the module's own routes are mapped by Init).
            RouteTable.Routes.MapRoute("host.agent", "host/agent/{function}",
                new { controller = "Agent", action = "Call" }, new[] { typeof(AgentController).Namespace });

            new Init().Process(null);
        }

        protected void Application_EndRequest() => ServiceProviderResolver.EndRequest(Context);
    }

    /// <summary>MVC's dependency resolver over the service provider, with one scope per request.</summary>
    public sealed class ServiceProviderResolver : IDependencyResolver
    {
        /// <summary>
        /// A private object used as the HttpContext.Items key, so no other code can collide with
        /// the request's scope entry.
        /// </summary>
        private static readonly object ScopeKey = new object();
        private readonly IServiceProvider _provider;

        public ServiceProviderResolver(IServiceProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Inside a request, the first resolution creates a scope and stores it in Items, and later
        /// resolutions in that request reuse it. Outside a request, services come from the root
        /// provider.
        /// </summary>
        private IServiceProvider Current
        {
            get
            {
                var context = HttpContext.Current;
                if (context == null) return _provider;
                if (!(context.Items[ScopeKey] is IServiceScope scope))
                    context.Items[ScopeKey] = scope = _provider.CreateScope();
                return scope.ServiceProvider;
            }
        }

        public object GetService(Type serviceType) => Current.GetService(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => Current.GetServices(serviceType);

        /// <summary>
        /// Disposes the request's scope, and with it the disposable services the scope created.
        /// Nothing happens when the request resolved no service.
        /// </summary>
        public static void EndRequest(HttpContext context) => (context?.Items[ScopeKey] as IDisposable)?.Dispose();
    }
}
