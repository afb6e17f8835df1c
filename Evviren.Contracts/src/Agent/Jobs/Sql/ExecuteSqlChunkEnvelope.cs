/*
 * Carries one numbered chunk of SQL rows as raw JSON, with cursors and a more-rows flag for
 * paging.
 */
using System.Text.Json;

namespace Evviren.Contracts.Agent.Jobs.Sql;

public sealed record ExecuteSqlChunkEnvelope(
    string Schema,
    Guid? RunId,
    int ChunkIndex,
    string? Cursor,
    string? NextCursor,
    bool HasMore,
    int RowCount,
    JsonElement Rows,
    JsonElement? Metadata = null,
    JsonElement? Summary = null);
