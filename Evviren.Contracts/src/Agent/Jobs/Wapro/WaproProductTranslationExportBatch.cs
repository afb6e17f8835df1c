/*
 * Bundles a list of export batch IDs with product translation rows as one immutable record.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproProductTranslationExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproProductTranslationExportRow> Rows);
