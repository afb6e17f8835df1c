/*
 * Record of an installation's running process: its id, start time and optional version.
 */
using System.Runtime.CompilerServices;

namespace Evviren.Node.ProcessControl;

public sealed record NodeProcessStatus
{
    public required string InstallationId { get; init; }
    public int ProcessId { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public string? Version { get; init; }
}
