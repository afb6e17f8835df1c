/*
 * Reports one statement's outcome, with optional attachment identifiers, content type and text
 * that all default to null.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public sealed record ExecuteSqlStatementResult(
    string Name,
    ExecuteSqlResultMode ResultMode,
    Guid? AttachmentUuid = null,
    Guid? JobAttachmentUuid = null,
    string? ContentType = null,
    string? Text = null);
