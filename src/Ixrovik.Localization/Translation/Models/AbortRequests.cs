/*
 * Shapes for aborting a job or batch by id. The response reports success, the batch id, an
 * optional id and an aborted-job count.
 */
using System;

namespace Ixrovik.Localization.Translation.Models;

public class AbortJobRequest
{
    public Guid Id { get; set; }
}

public class AbortBatchRequest
{
    public Guid Id { get; set; }
}

public class AbortTranslationResponse
{
    public bool Success { get; set; }
    public Guid BatchId { get; set; }
    public Guid? Id { get; set; }
    public int AbortedJobs { get; set; }
}
