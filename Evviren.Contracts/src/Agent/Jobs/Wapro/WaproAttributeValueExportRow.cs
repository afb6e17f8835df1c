/*
 * Immutable record for one exported attribute value, referencing product, category, attribute and
 * an optional option by external id.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproAttributeValueExportRow(
    string ExternalId,
    string ProductExternalId,
    string CategoryExternalId,
    string AttributeExternalId,
    string? OptionExternalId,
    string LanguageCode,
    string ValueType,
    string? Unit,
    int? SortOrder,
    string? ValueString,
    string? ValueText,
    decimal? ValueDecimal,
    long? ValueInteger,
    bool? ValueBoolean,
    DateTime? ValueDateTime,
    string? ValueJson,
    string State,
    string SourceHash);
