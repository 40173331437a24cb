/*
 * Maps two MVC routes, ixrovik/translation/{action} and ixrovik/translation-settings/{action},
 * each defaulting to Index and limited by a constraint built from its controller type. It then
 * converts the translation settings and starts the translation queue service taken from the
 * service provider.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.DependencyInjection;
using Ixrovik.Localization.Translation;
using Ixrovik.Mvc;

namespace Ixrovik.Localization
{
  public class Init
  {
    public virtual void Process(object args)
    {
      RouteTable.Routes.MapRoute(
        "ixrovik.translation",
        "ixrovik/translation/{action}",
        new { controller = "Translation", action = "Index" },
        new { action = new MvcActionHttpMethodConstraint(typeof(TranslationController)) },
        new[] { "Ixrovik.Localization.Translation" });

      RouteTable.Routes.MapRoute(
        "ixrovik.translation-settings",
        "ixrovik/translation-settings/{action}",
        new { controller = "TranslationSettings", action = "Index" },
        new { action = new MvcActionHttpMethodConstraint(typeof(TranslationSettingsController)) },
        new[] { "Ixrovik.Localization.Translation" });

      // With no provider available, Run is still called with a null provider and a null log, and
      // no queue service is started.
      var sp = ServiceLocator.ServiceProvider;

      // Runs before the queue worker starts so downstream settings reads see the converted settings.
      TranslationSettingsConversion.Run(sp, sp?.GetService<ITraceLog>());

      var queueService = sp?.GetService<TranslationQueueService>();
      queueService?.Start();
    }
  }
}
