/*
 * Carries one process observation in which only Kind and Key are required; the text, progress,
 * unit, JSON and flag fields have defaults.
 */
namespace Evviren.Contracts.Agent.Jobs.Observations;

public sealed record ReportProcessObservationItem(
    string Kind,
    string Key,
    string? Title = null,
    string? Message = null,
    long? Current = null,
    long? Total = null,
    string? Unit = null,
    string? DataJson = null,
    bool IsCurrent = false);
