/*
 * Holds a last payload and its raw response, either possibly null.
 */
namespace Ixrovik.Localization.Translation.Models;

public class GetLastPayloadResponse
{
    public string? Payload { get; set; }
    public string? RawResponse { get; set; }
}
