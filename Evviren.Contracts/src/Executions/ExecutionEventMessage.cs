/*
 * Immutable positional record for one execution event: its sequence, linked run, job and scope
 * identifiers, progress counts and optional JSON data.
 */
using System.Text.Json;

namespace Evviren.Contracts.Executions;

/// <summary>
/// Generated record equality compares Scopes by list reference, so events with equal but separate
/// lists differ.
/// </summary>
public sealed record ExecutionEventMessage(
    long Sequence,
    Guid Uuid,
    string Kind,
    string SubjectKind,
    Guid SubjectUuid,
    Guid CorrelationUuid,
    Guid? CausationEventUuid,
    Guid? ProcessRunUuid,
    Guid? ProcessStepRunUuid,
    Guid? JobUuid,
    Guid? JobAttemptUuid,
    Guid? JobLeaseUuid,
    IReadOnlyList<ExecutionEventScopeMessage> Scopes,
    string? Key,
    string? Title,
    string? Message,
    long? Current,
    long? Total,
    string? Unit,
    JsonElement? Data,
    DateTimeOffset OccurredAt);
