/*
 * Immutable record pairing export batch ids with category export rows.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproCategoryExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproCategoryExportRow> Rows);
