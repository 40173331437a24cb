/*
 * Holds the fixed identifiers for the base translation provider and the AI translation provider.
 */
using System;
using Newtonsoft.Json;

namespace Ixrovik.Localization
{
  public static class TranslationTemplates
  {
    public static readonly Guid BaseTranslationProviderId = new Guid("04F66E30-F295-418E-85D9-D8B73558F6D5");

    public static readonly Guid AiTranslationProviderId = new Guid("BA96D175-DAAE-40F6-A196-47020599FD78");
  }
}
