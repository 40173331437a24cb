/*
 * Indexes the injected translation services by their Name so callers can list all of them or fetch
 * one by name; the dictionary is filled once in the constructor and never changed afterwards.
 */
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    public class TranslationServiceRegistry
    {
        private readonly Dictionary<string, ITranslationService> _services = new Dictionary<string, ITranslationService>();

        public TranslationServiceRegistry(IEnumerable<ITranslationService> services)
        {
            foreach (var service in services)
            {
                // The indexer overwrites, so when two services share a Name the one enumerated
                // later replaces the earlier and only it stays reachable.
                _services[service.Name] = service;
            }
        }

        public IEnumerable<ITranslationService> GetAllServices() => _services.Values;

        /// <summary>
        /// An unknown name answers null rather than throwing.
        /// </summary>
        public ITranslationService GetService(string name) =>
            _services.TryGetValue(name, out var service) ? service : null;
    }
}
