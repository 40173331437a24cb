/*
 * Registers the localization components with the dependency-injection container. These are a
 * settings-defaults contribution for this assembly, the controllers and managers, the queue,
 * settings and job-manager singletons, the translator pipeline, two translation services with
 * their registry, and two agent functions.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using Ixrovik.DependencyInjection;
using Ixrovik.Localization.Translation;
using Ixrovik.Settings;

namespace Ixrovik.Localization
{

  public class ServicesConfigurator
  {

    public void Configure(IServiceCollection serviceCollection)
    {
      serviceCollection.AddSingleton(new SettingsDefaultsContribution(typeof(ServicesConfigurator).Assembly));

      serviceCollection.AddTransient<TranslationController>();
      serviceCollection.AddTransient<TranslationSettingsController>();
      serviceCollection.AddTransient<TranslationManager>();
      serviceCollection.AddTransient<TranslationBatchManager>();
      // These four are singletons, so every resolution shares one instance and its state, unlike
      // the transient managers above.
      serviceCollection.AddSingleton<TranslationQueueManager>();
      serviceCollection.AddSingleton<TranslationQueueService>();
      serviceCollection.AddSingleton<TranslationSettings>();
      serviceCollection.AddSingleton<TranslationJobManager>();
      ConfigureContractTranslator(serviceCollection);

      // Both implementations stay registered: resolving an enumerable yields both in order, while
      // a single resolution gets the later one.
      serviceCollection.AddTransient<ITranslationService, AiTranslationService>();
      serviceCollection.AddTransient<ITranslationService, VersionOnlyTranslationProvider>();
      serviceCollection.AddSingleton<TranslationServiceRegistry>();

      serviceCollection.AddTransient<IAgentFunction, BatchTranslateFunction>();
      serviceCollection.AddTransient<IAgentFunction, GetBatchStatusFunction>();
    }

    private void ConfigureContractTranslator(IServiceCollection serviceCollection)
    {
      serviceCollection.AddTransient<Translator>();
      serviceCollection.AddTransient<ITranslator>(provider => provider.GetRequiredService<Translator>());
      serviceCollection.AddTransient<ITranslationFieldHandler, StandardFieldHandler>();
      serviceCollection.AddTransient<ITranslationFieldFilter, SharedFieldTranslationFilter>();
    }
  }
}
