/*
 * A plain data holder for translated fields and an optional total cost.
 */
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation
{
    public class TranslationResult
    {
        public List<TranslatedField> Fields { get; set; } = new List<TranslatedField>();
        public decimal? TotalCost { get; set; }
    }
}
