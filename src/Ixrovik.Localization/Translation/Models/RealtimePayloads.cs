/*
 * Payload classes for realtime translation messages. The status and error payloads implement
 * IRealtimeIdentityFrame. Each names its one Store as the frame store and builds an identity
 * frame, a new copy holding only identifying fields. The batch progress and job event payloads
 * carry an optional batch id and do not implement that interface.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Realtime;

namespace Ixrovik.Localization.Translation.Models;

public class TranslationStatusPayload : IRealtimeIdentityFrame
{
    public string? Store { get; set; }
    public Guid ItemId { get; set; }
    public string? Language { get; set; }
    public double? Progress { get; set; }
    public string? Message { get; set; }

    IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { Store! };

    /// <summary>
    /// The identity copy keeps Store, ItemId, Language and Progress but drops Message.
    /// </summary>
    object? IRealtimeIdentityFrame.IdentityFrame() => new TranslationStatusPayload
    {
        Store = Store,
        ItemId = ItemId,
        Language = Language,
        Progress = Progress
    };
}

public class TranslationErrorPayload : IRealtimeIdentityFrame
{
    public string? Store { get; set; }
    public Guid ItemId { get; set; }
    public string? Language { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }

    IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { Store! };

    /// <summary>
    /// This copy keeps only Store, ItemId and Language, dropping both Error and Message.
    /// </summary>
    object? IRealtimeIdentityFrame.IdentityFrame() => new TranslationErrorPayload
    {
        Store = Store,
        ItemId = ItemId,
        Language = Language
    };
}

public class BatchProgressPayload
{
    public Guid? BatchId { get; set; }
    public string? Store { get; set; }
    public Guid ItemId { get; set; }
    public string? Language { get; set; }
    public double? Progress { get; set; }
    public string? Message { get; set; }
}

public class BatchJobEventPayload
{
    public Guid? BatchId { get; set; }
    public TranslationRecord? Job { get; set; }
    public TranslationBatch? Batch { get; set; }
}
