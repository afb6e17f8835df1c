namespace Evviren.Node.Runtime;

/// <summary>
/// A live process whose executable lies in an installation's release folder.
/// </summary>
public sealed record DiscoveredManagedProcess
{
    public required string InstallationId { get; init; }

    public required string ReleaseId { get; init; }

    public required int SystemProcessId { get; init; }

    public required string ExecutablePath { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }
}
