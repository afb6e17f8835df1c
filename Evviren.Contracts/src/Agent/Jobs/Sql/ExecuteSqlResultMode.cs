/*
 * Lists six SQL result modes numbered from one, so a default-valued mode matches none of them.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public enum ExecuteSqlResultMode
{
    TextAttachment = 1,
    JsonAttachment = 2,
    InlineText = 3,
    InlineJson = 4,
    ChunkedJsonAttachments = 5,
    IterativeJson = 6
}
