/*
 * JSON reply to a media upload, carrying the same attachment fields as a lookup item plus a
 * Created flag. Names are fixed by JsonPropertyName, so renaming properties leaves the wire format
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Evviren.Contracts.Agent.Media;

public sealed record UploadAgentMediaResponse(
    [property: JsonPropertyName("attachmentUuid")]
    Guid AttachmentUuid,
    [property: JsonPropertyName("sha256")]
    string Sha256,
    [property: JsonPropertyName("contentType")]
    string ContentType,
    [property: JsonPropertyName("sizeInBytes")]
    long SizeInBytes,
    [property: JsonPropertyName("contentStorageKey")]
    string ContentStorageKey,
    [property: JsonPropertyName("publicUrl")]
    string PublicUrl,
    [property: JsonPropertyName("created")]
    bool Created);
