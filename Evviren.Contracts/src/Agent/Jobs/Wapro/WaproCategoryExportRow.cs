/*
 * Immutable record for one exported category, where a null ExternalParentId allows a row without a
 * parent.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproCategoryExportRow(
    string ExternalId,
    string? ExternalParentId,
    string Name,
    string? Description,
    int? SortOrder,
    int? Level,
    string State,
    string SourceHash);
