/*
 * Announces that a hub generation has started, and when it started.
 */
namespace Evviren.Contracts.ControlPlane.Hubs;

public sealed record HubReadyNotification(
    Guid HubUuid,
    Guid GenerationUuid,
    DateTimeOffset StartedAt);
