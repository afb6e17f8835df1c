/*
 * Holds the one required command string a process control request carries.
 */
namespace Evviren.Node.ProcessControl;

public sealed record NodeProcessControlRequest
{
    public required string Command { get; init; }
}
