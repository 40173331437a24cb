/*
 * Minimal response shape with a success flag and an optional message.
 */
namespace Ixrovik.Localization.Translation.Models;

public class BatchSubscriptionResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
