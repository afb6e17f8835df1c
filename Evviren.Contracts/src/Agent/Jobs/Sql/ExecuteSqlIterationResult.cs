using System;
using System.Text.Json;

namespace Evviren.Contracts.Agent.Jobs.Sql;

/// <summary>Outcome returned by the chunked SQL execution path on the agent.</summary>
public sealed record ExecuteSqlIterationResult(
    string? Schema,
    string StatementName,
    ExecuteSqlServerType ServerType,
    string ConnectionName,
    Guid RunId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    int ChunkSize,
    int IterationCount,
    int TotalProcessedCount,
    JsonElement? LastMetadata = null,
    JsonElement? LastSummary = null);
