/*
 * Immutable records that carry a job progress snapshot and a batch of Wapro product price export
 * rows. They only hold data: properties are init-only and nothing validates or links the values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record AgentJobProgressSnapshot
{
    /// <summary>Stabilny string wersji schematu.</summary>
    public const string SchemaV1 = "evviren.job-progress.v1";

    /// <summary>
    /// Each argument is copied to its same-named property without checks, so null strings or a null
    /// Metrics dictionary pass through, and Schema is not set to SchemaV1 automatically.
    /// </summary>
    public AgentJobProgressSnapshot(
        string Schema,
        string Phase,
        string Message,
        long Current,
        long? Total,
        string Unit,
        IReadOnlyDictionary<string, long> Metrics)
    {
        this.Schema = Schema;
        this.Phase = Phase;
        this.Message = Message;
        this.Current = Current;
        this.Total = Total;
        this.Unit = Unit;
        this.Metrics = Metrics;
    }

    public string Schema { get; init; }

    public string Phase { get; init; }

    public string Message { get; init; }

    public long Current { get; init; }

    /// <summary>
    /// Total may be null, and nothing here requires Current to stay at or below Total.
    /// </summary>
    public long? Total { get; init; }

    public string Unit { get; init; }

    public IReadOnlyDictionary<string, long> Metrics { get; init; }
}

public sealed record WaproProductPriceExportBatch
{
    public WaproProductPriceExportBatch(
        IReadOnlyList<System.Guid> ExportBatchIds,
        IReadOnlyList<WaproProductPriceExportRow> Rows)
    {
        this.ExportBatchIds = ExportBatchIds;
        this.Rows = Rows;
    }

    /// <summary>
    /// ExportBatchIds and Rows are independent lists; nothing here ties a row to a batch id or
    /// requires matching counts.
    /// </summary>
    public IReadOnlyList<System.Guid> ExportBatchIds { get; init; }

    public IReadOnlyList<WaproProductPriceExportRow> Rows { get; init; }
}

/// <summary>
/// Every member is a string, number, bool or date, so record equality compares two rows field by
/// field; the nullable prices keep a missing value distinct from zero.
/// </summary>
public sealed record WaproProductPriceExportRow(
    string ExternalId,
    int ProductExternalId,
    string PriceListExternalId,
    string PriceExternalId,
    string? ParentPriceExternalId,
    string? CurrencyCode,
    decimal? CurrencyRate,
    decimal? NetPrice,
    decimal? GrossPrice,
    decimal? TaxRate,
    string? TaxRateExternalId,
    string Kind,
    string? CustomerExternalId,
    string? CustomerGroupExternalId,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    decimal? DiscountPercent,
    string? Notes,
    bool? CalculateFromPurchasePrice,
    bool? UpdatePriceOnDelivery,
    int? RawMode,
    int? RawSalePurchaseMode,
    string State,
    string? SourceHash);
