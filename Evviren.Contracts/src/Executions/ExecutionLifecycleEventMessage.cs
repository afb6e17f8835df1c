/*
 * Describes one lifecycle event of an execution, ordered by Sequence, with its kind, status and
 * whether that status is terminal.
 */
namespace Evviren.Contracts.Executions;

public sealed record ExecutionLifecycleEventMessage(
    long Sequence,
    Guid EventUuid,
    string EventKind,
    string ExecutionKind,
    Guid ExecutionUuid,
    Guid? DefinitionUuid,
    Guid? ParentExecutionUuid,
    string Name,
    string Status,
    bool IsTerminal,
    DateTimeOffset OccurredAt);
