/*
 * Describes one queued request: a schema tag, a request GUID that is fresh by default, the
 * required operation and installation id, and optional raw JSON payload.
 */
using System.Text.Json;

namespace Evviren.Node.Queue;

public sealed record NodeQueueItem
{
    public string Schema { get; init; } = "evviren.node.queue-item.v1";

    public Guid RequestId { get; init; } = Guid.NewGuid();

    public required string Operation { get; init; }

    public required string InstallationId { get; init; }

    public JsonElement? Payload { get; init; }
}
