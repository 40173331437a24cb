/*
 * Holds a provider reply whose "data" array lists translated fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Localization.Translation
{
  internal class Response
  {
    [JsonProperty("data")]
    public List<TranslatedField> Data { get; set; }
  }
}
