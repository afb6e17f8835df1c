/*
 * Immutable record pairing export batch ids with attribute-value export rows.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproAttributeValueExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproAttributeValueExportRow> Rows);
