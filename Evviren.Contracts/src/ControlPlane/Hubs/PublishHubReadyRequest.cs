/*
 * Request to announce a hub generation as ready, with its start time.
 */
namespace Evviren.Contracts.ControlPlane.Hubs;

public sealed record PublishHubReadyRequest(
    Guid GenerationUuid,
    DateTimeOffset StartedAt);
