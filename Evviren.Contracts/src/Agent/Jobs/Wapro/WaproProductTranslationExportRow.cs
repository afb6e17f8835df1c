/*
 * Holds one product translation per language code: name, optional descriptions and slug, plus
 * state and source hash strings.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproProductTranslationExportRow(
    string ExternalId,
    string ProductExternalId,
    string LanguageCode,
    string Name,
    string? ShortDescription,
    string? LongDescription,
    string? Slug,
    string State,
    string SourceHash);
