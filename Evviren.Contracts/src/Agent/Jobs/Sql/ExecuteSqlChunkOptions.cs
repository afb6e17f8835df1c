namespace Evviren.Contracts.Agent.Jobs.Sql;
/// <summary>Options governing how a chunked SQL statement execution paginates the work.</summary>
public sealed record ExecuteSqlChunkOptions(
    int ChunkSize = 500,
    int MaxChunks = 10_000,
    string? InitialCursor = null,
    string CursorParameterName = "Cursor",
    string ChunkSizeParameterName = "ChunkSize",
    string ChunkIndexParameterName = "ChunkIndex",
    string RunIdParameterName = "RunId",
    string ContentType = "application/json; charset=utf-8",
    string FileNamePrefix = "chunk",
    string? ProgressTitle = null,
    string? ProgressUnit = "rows",
    string? TotalCountSql = null);
