/*
 * Deserialization target for a JSON reply that may carry its translated fields under "result" or
 * under "data".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Localization.Translation
{
  internal class AltResponse
  {
    [JsonProperty("result")]
    public List<TranslatedField> Result { get; set; }

    [JsonProperty("data")]
    public List<TranslatedField> Data { get; set; }
  }
}
