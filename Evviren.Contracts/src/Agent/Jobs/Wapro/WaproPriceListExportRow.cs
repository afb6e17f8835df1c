/*
 * Holds one exported price-list row as an immutable positional record with value equality over all
 * its fields.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// Only ExternalId, PriceListExternalId, CompanyExternalId, IsDefault, State and SourceHash are
/// non-nullable; every other field may be null.
/// </summary>
public sealed record WaproPriceListExportRow(
    string ExternalId,
    string PriceListExternalId,
    string? ParentPriceListExternalId,
    string CompanyExternalId,
    string? Code,
    string? Name,
    string? Description,
    string? CurrencyCode,
    decimal? Rate,
    int? SortOrder,
    bool IsDefault,
    bool? AvailableForAll,
    bool? UpdatePricesOnDelivery,
    decimal? DependentPricePercent,
    decimal? DependentPriceAmount,
    int? DependentPriceRounding,
    int? DependentPriceKind,
    int? RawStatusFlag,
    string State,
    string SourceHash);
