/*
 * Defines the JSON payload for exporting attribute-to-category links. A batch carries a list of
 * export batch ids and a list of rows. Each row ties a category external id to an attribute
 * external id, with a required flag, an optional sort order, a state and a source hash.
 */
using System.Text.Json.Serialization;

namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// Both lists are nullable, so a missing property deserializes to null rather than to an empty
/// list.
/// </summary>
public sealed record WaproAttributeCategoryExportBatch(
    [property: JsonPropertyName("exportBatchIds")]
    IReadOnlyList<Guid>? ExportBatchIds,
    [property: JsonPropertyName("rows")]
    IReadOnlyList<WaproAttributeCategoryExportRow>? Rows);

/// <summary>
/// SortOrder is the only nullable field here.
/// </summary>
public sealed record WaproAttributeCategoryExportRow(
    [property: JsonPropertyName("externalId")]
    string ExternalId,
    [property: JsonPropertyName("categoryExternalId")]
    string CategoryExternalId,
    [property: JsonPropertyName("attributeExternalId")]
    string AttributeExternalId,
    [property: JsonPropertyName("isRequired")]
    bool IsRequired,
    [property: JsonPropertyName("sortOrder")]
    int? SortOrder,
    [property: JsonPropertyName("state")]
    string State,
    [property: JsonPropertyName("sourceHash")]
    string SourceHash);
