using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ixrovik.Localization.Translation
{
  /// <summary>
  /// A single job's reported progress.
  /// </summary>
  public class TranslationProgress
  {
    /// <summary>
    /// No range is enforced here; the producer decides the scale.
    /// </summary>
    public double Progress { get; set; }
    public string Message { get; set; }
  }
}
