/*
 * Response shape with an optional message and the id of a started job.
 */
namespace Ixrovik.Localization.Translation.Models;

public class TranslationJobStartedResponse
{
    public string? Message { get; set; }
    public string? JobId { get; set; }
}
