using Evviren.Contracts.Agent.Jobs.Sql;

namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// One looped statement: where it runs, its run id and chunk size, the limit on runs, and the SQL
/// parameter names each run binds. Name labels the loop in log lines and errors, LimitName the
/// setting that MaxChunks comes from.
/// </summary>
public sealed record SqlChunkLoopOptions(
    string Name,
    ExecuteSqlServerType ServerType,
    string? ConnectionName,
    string Sql,
    int? CommandTimeoutSeconds,
    Guid RunId,
    int ChunkSize,
    int MaxChunks,
    string? InitialCursor = null,
    string CursorParameterName = "Cursor",
    string ChunkSizeParameterName = "ChunkSize",
    string ChunkIndexParameterName = "ChunkIndex",
    string RunIdParameterName = "RunId",
    string LimitName = "MaxChunks");
