-- The translation module's tables, as an installer runs them on SQL Server.

CREATE TABLE [dbo].[Ixrovik.Translations] (
    Id uniqueidentifier NOT NULL DEFAULT NEWID() PRIMARY KEY,
    SequenceId bigint IDENTITY(1,1) NOT NULL,
    Store nvarchar(450) NOT NULL,
    ItemId uniqueidentifier NOT NULL,
    TargetLanguage nvarchar(100) NOT NULL,
    SourceLanguage nvarchar(100) NOT NULL,
    Status nvarchar(50) NOT NULL,
    Timestamp datetime2 NOT NULL,
    Hash nvarchar(max) NULL,
    Message nvarchar(max) NULL,
    BatchId uniqueidentifier NULL,
    Metadata nvarchar(max) NULL,
    WorkerInstanceId nvarchar(256) NULL,
    ClaimedAtUtc datetime2 NULL,
    LastHeartbeatUtc datetime2 NULL,
    AttemptCount int NOT NULL DEFAULT 0,
    TotalCost decimal(18, 6) NULL,
    Version rowversion NOT NULL
);

CREATE TABLE [dbo].[Ixrovik.TranslationBatches] (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Status nvarchar(50) NOT NULL,
    Provider nvarchar(256) NULL,
    ExpectedJobs int NOT NULL DEFAULT 0,
    CompletedJobs int NOT NULL DEFAULT 0,
    ErrorJobs int NOT NULL DEFAULT 0,
    CreatedAtUtc datetime2 NOT NULL,
    StartedAtUtc datetime2 NULL,
    CompletedAtUtc datetime2 NULL,
    InitiatedByUser nvarchar(256) NULL,
    InitiatorSessionId nvarchar(64) NULL,
    ItemCollectionId uniqueidentifier NULL,
    LanguageMappingsJson nvarchar(max) NULL,
    Metadata nvarchar(max) NULL,
    TotalCost decimal(18, 6) NULL,
    MaterializedJobs int NULL
);

CREATE TABLE [dbo].[Ixrovik.TranslationSeedItems] (
    CollectionId uniqueidentifier NOT NULL,
    Position int NOT NULL,
    Store nvarchar(450) NOT NULL,
    ItemId uniqueidentifier NOT NULL,
    PRIMARY KEY (CollectionId, Position)
);
