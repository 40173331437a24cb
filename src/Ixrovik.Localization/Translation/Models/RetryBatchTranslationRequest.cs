/*
 * Request and response shapes for rerunning jobs from a source batch under a new retry batch id.
 * Each requested job gives store, item, languages and metadata, with an optional source
 * translation id. The response splits them into started jobs, which add a job id, and skipped
 * jobs, which carry an error in place of metadata.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Localization.Translation.Models;

public class RetryBatchTranslationRequest
{
    public Guid SessionId { get; set; }
    public Guid SourceBatchId { get; set; }
    public string? Provider { get; set; }
    /// <summary>
    /// Jobs here, and Started and Skipped below, start as empty lists, so a fresh instance never
    /// exposes null collections.
    /// </summary>
    public List<RetryBatchTranslationJobRequest> Jobs { get; set; } = new();
}

public class RetryBatchTranslationJobRequest
{
    public string? Store { get; set; }
    public Guid? SourceTranslationId { get; set; }
    public string? ItemId { get; set; }
    public string? SourceLanguage { get; set; }
    public string? TargetLanguage { get; set; }
    public string? Metadata { get; set; }
}

public class RetryBatchTranslationResponse
{
    public Guid SourceBatchId { get; set; }
    public Guid RetryBatchId { get; set; }
    public string? Provider { get; set; }
    public List<RetryBatchTranslationStartedJob> Started { get; set; } = new();
    public List<RetryBatchTranslationSkippedJob> Skipped { get; set; } = new();
}

public class RetryBatchTranslationStartedJob
{
    public string? Store { get; set; }
    public Guid? SourceTranslationId { get; set; }
    public string? ItemId { get; set; }
    public string? SourceLanguage { get; set; }
    public string? TargetLanguage { get; set; }
    public string? Metadata { get; set; }
    public string? JobId { get; set; }
}

public class RetryBatchTranslationSkippedJob
{
    public string? Store { get; set; }
    public Guid? SourceTranslationId { get; set; }
    public string? ItemId { get; set; }
    public string? SourceLanguage { get; set; }
    public string? TargetLanguage { get; set; }
    public string? Error { get; set; }
}
