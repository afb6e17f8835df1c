/*
 * Immutable positional record holding one product image row: identifiers, metadata, optional
 * base64 content and hash strings.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// The last four parameters default to null and may be omitted; record equality compares all
/// nineteen fields.
/// </summary>
public sealed record WaproProductImageExportRow(
    string ExternalId,
    string ProductExternalId,
    string ImageExternalId,
    string Kind,
    string OriginalName,
    string ContentType,
    string? AlternativeText,
    string? ExternalUrl,
    int? SortOrder,
    bool IsDefault,
    long? SizeBytes,
    string ContentHash,
    string? DataBase64,
    string State,
    string SourceHash,
    long? SourceBlobId = null,
    long? SourceChangeVersion = null,
    Guid? MediaAttachmentUuid = null,
    string? BinaryUploadState = null);
