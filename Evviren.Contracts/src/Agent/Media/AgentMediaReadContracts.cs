/*
 * Request and response records for looking up stored media by SHA-256 hash strings. Each response
 * item pairs a hash with an attachment id, content type, byte size, storage key and public URL.
 */
using System.Text.Json.Serialization;

namespace Evviren.Contracts.Agent.Media;

/// <summary>
/// Hashes is nullable, so an omitted property arrives as null rather than as an empty list.
/// </summary>
public sealed record LookupAgentMediaBySha256Request(
    [property: JsonPropertyName("hashes")]
    IReadOnlyList<string>? Hashes);

public sealed record LookupAgentMediaBySha256Item(
    [property: JsonPropertyName("sha256")]
    string Sha256,
    [property: JsonPropertyName("attachmentUuid")]
    Guid AttachmentUuid,
    [property: JsonPropertyName("contentType")]
    string ContentType,
    [property: JsonPropertyName("sizeInBytes")]
    long SizeInBytes,
    [property: JsonPropertyName("contentStorageKey")]
    string ContentStorageKey,
    [property: JsonPropertyName("publicUrl")]
    string PublicUrl);

/// <summary>
/// Items is declared non-nullable, unlike the request's list.
/// </summary>
public sealed record LookupAgentMediaBySha256Response(
    [property: JsonPropertyName("items")]
    IReadOnlyList<LookupAgentMediaBySha256Item> Items);
