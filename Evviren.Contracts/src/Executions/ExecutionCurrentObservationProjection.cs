/*
 * Immutable records describe observations tied to a process run and optionally to a step run, with
 * nullable counts and free-form JSON Data.
 */
using System.Text.Json;

namespace Evviren.Contracts.Executions;

public sealed record ExecutionCurrentObservationMessage(
    Guid Uuid,
    string ObservationKind,
    string Key,
    string? EventKey,
    string SubjectKind,
    Guid SubjectUuid,
    Guid ProcessRunUuid,
    Guid? ProcessStepRunUuid,
    string? Title,
    string? Message,
    long? Current,
    long? Total,
    string? Unit,
    JsonElement? Data,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Pairs one sequence number with a read-only list of observations.
/// </summary>
public sealed record ExecutionCurrentObservationSnapshotMessage(
    long Sequence,
    IReadOnlyList<ExecutionCurrentObservationMessage> Observations);
