using System;
using System.Text.Json;

namespace Evviren.Contracts.Agent.Jobs.Sql;

/// <summary>
/// JSON shape of the per-iteration artifact produced by the agent's chunked SQL executor.
/// </summary>
public sealed record ExecuteSqlIterationEnvelope(
    string? Schema,
    Guid? RunId,
    int ChunkIndex,
    string? Cursor,
    string? NextCursor,
    bool HasMore,
    int ProcessedCount,
    JsonElement? Metadata = null,
    JsonElement? Summary = null);
