/*
 * Groups product image export rows with a list of batch ids.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproProductImageExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproProductImageExportRow> Rows);
