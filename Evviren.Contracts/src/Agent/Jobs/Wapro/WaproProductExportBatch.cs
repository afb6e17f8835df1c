/*
 * Pairs a read-only list of export batch IDs with a read-only list of product export rows in one
 * immutable record.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproProductExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproProductExportRow> Rows);
