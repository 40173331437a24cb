/*
 * Declares one operation that tries to normalize an optional string, reporting success and the
 * normalized value.
 */
namespace Ixrovik.Localization.Translation;

public interface ITranslationLanguageNames
{
    bool TryNormalize(string? value, out string normalized);
}
