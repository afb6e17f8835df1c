/*
 * Defines string constants naming the ping, status and shutdown process-control commands.
 */
namespace Evviren.Node.ProcessControl;

public static class NodeProcessControlCommands
{
    public const string Ping = "ping";
    public const string Status = "status";
    public const string Shutdown = "shutdown";
}
