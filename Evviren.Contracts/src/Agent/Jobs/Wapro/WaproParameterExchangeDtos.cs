/*
 * Immutable record shapes for sending WAPRO attribute definitions and dictionary options to the
 * inbound-read channel, where each batch pairs a list of export batch ids with its rows and holds
 * no behaviour.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// Eksportuje definicje parametrów WAPRO do kanału inbound-read.
/// </summary>
public sealed record WaproAttributeDefinitionExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproAttributeDefinitionExportRow> Rows);

/// <summary>
/// One attribute definition, carrying both RawValueType and ValueType as plain strings; nullable
/// members may be null.
/// </summary>
public sealed record WaproAttributeDefinitionExportRow(
    string ExternalId,
    string AttributeExternalId,
    string Code,
    string Name,
    string? Description,
    string? NameExtension,
    string RawValueType,
    string ValueType,
    bool IsDictionary,
    bool IsMultiValue,
    string? Unit,
    int? SortOrder,
    decimal? RangeFrom,
    decimal? RangeTo,
    int? Precision,
    bool? HideInSource,
    string State,
    string? SourceHash);

/// <summary>
/// Eksportuje opcje list słownikowych WAPRO do kanału inbound-read.
/// </summary>
public sealed record WaproAttributeOptionExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproAttributeOptionExportRow> Rows);

/// <summary>
/// One dictionary option, which refers to its attribute through AttributeExternalId and carries its
/// own OptionExternalId.
/// </summary>
public sealed record WaproAttributeOptionExportRow(
    string ExternalId,
    string AttributeExternalId,
    string OptionExternalId,
    string Code,
    string? Name,
    string? Description,
    string? Color,
    int? SortOrder,
    string State,
    string? SourceHash);
