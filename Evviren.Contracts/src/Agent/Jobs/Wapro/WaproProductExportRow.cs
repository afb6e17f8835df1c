/*
 * Holds one product's export data as an immutable positional record: identifiers, name and index
 * codes, measure, tax rate, stock figures, descriptions and flags.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// Only ExternalId, Name, TradeIndex, State, SourceHash and the four Is flags are non-nullable;
/// every other field may be null.
/// </summary>
public sealed record WaproProductExportRow(
    string ExternalId,
    string? CategoryExternalIds,
    string Name,
    string? CatalogueIndex,
    string TradeIndex,
    string? Ean,
    string? ManufacturerExternalId,
    string? ManufacturerName,
    string? ManufacturerIndex,
    string? MeasureExternalId,
    string? MeasureCode,
    string? MeasureName,
    bool? MeasureAllowsFractionalQuantity,
    string? TaxRateExternalId,
    decimal? Quantity,
    decimal? Reserved,
    decimal? MinQuantity,
    string? ShortDescription,
    string? LongDescription,
    bool IsPromotion,
    bool IsNew,
    bool IsShipmentService,
    bool IsPaymentService,
    string State,
    string SourceHash);
