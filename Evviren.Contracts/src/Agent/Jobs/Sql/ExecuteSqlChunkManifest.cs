/*
 * Defines immutable records for the result of a chunked SQL execution: one manifest with run
 * timing and totals, holding a list of parts that each describe one stored chunk. Record equality
 * compares the Parts list and any JsonElement by reference, not by contents.
 */
using System.Text.Json;

namespace Evviren.Contracts.Agent.Jobs.Sql;

/// <summary>
/// Descriptor manifest produced by the agent after finishing one chunked SQL execution.
/// </summary>
public sealed record ExecuteSqlChunkManifest(
    string Schema,
    string StatementName,
    ExecuteSqlServerType ServerType,
    string ConnectionName,
    Guid RunId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    int ChunkSize,
    int ChunkCount,
    int TotalRowCount,
    IReadOnlyList<ExecuteSqlChunkManifestPart> Parts,
    JsonElement? Summary = null);

/// <summary>
/// Each part describes one chunk: its Index, the Cursor and NextCursor with HasMore, its row count,
/// two attachment identifiers and the file details.
/// </summary>
public sealed record ExecuteSqlChunkManifestPart(
    int Index,
    string Cursor,
    string NextCursor,
    bool HasMore,
    int RowCount,
    Guid AttachmentUuid,
    Guid JobAttachmentUuid,
    string FileName,
    string ContentType,
    long ByteCount,
    string Sha256,
    JsonElement? Metadata = null,
    JsonElement? Summary = null);
