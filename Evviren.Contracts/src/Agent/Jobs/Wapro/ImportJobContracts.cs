/*
 * Immutable record types that group exported rows into batches: category media, category
 * translations and price lists. Each batch pairs a list of export batch ids with the rows it
 * carries, and records compare by value.
 */
using System;
using System.Collections.Generic;

namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproCategoryMediaExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproCategoryMediaExportRow> Rows
);

/// <summary>
/// SortOrder and SizeBytes are nullable, so a row may leave them unset, while file content travels
/// as a string in DataBase64.
/// </summary>
public sealed record WaproCategoryMediaExportRow(
    string ExternalId,
    string CategoryExternalId,
    string FileExternalId,
    string Kind,
    string OriginalName,
    string ContentType,
    string AlternativeText,
    string ExternalUrl,
    int? SortOrder,
    bool IsDefault,
    long? SizeBytes,
    string ContentHash,
    string DataBase64,
    string State,
    string SourceHash
);

public sealed record WaproCategoryTranslationExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproCategoryTranslationExportRow> Rows
);

public sealed record WaproCategoryTranslationExportRow(
    string ExternalId,
    string CategoryExternalId,
    string LanguageCode,
    string Name,
    string Description,
    string Slug,
    string State,
    string SourceHash
);

public sealed record WaproPriceListExportBatch(
    IReadOnlyList<Guid> ExportBatchIds,
    IReadOnlyList<WaproPriceListExportRow> Rows
);
