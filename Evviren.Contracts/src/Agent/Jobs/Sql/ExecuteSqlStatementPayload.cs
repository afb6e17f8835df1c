/*
 * Describes one SQL statement; unset options fall back to TextAttachment mode and the attachment
 * role "Result", while file name, chunk options and timeout stay null.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public sealed record ExecuteSqlStatementPayload(
    string Name,
    string Sql,
    ExecuteSqlResultMode ResultMode = ExecuteSqlResultMode.TextAttachment,
    string AttachmentRole = "Result",
    string? FileName = null,
    ExecuteSqlChunkOptions? ChunkOptions = null,
    int? CommandTimeoutSeconds = null);
