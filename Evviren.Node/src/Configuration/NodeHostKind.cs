/*
 * Enumerates the three hosting modes a node process can run under.
 */
namespace Evviren.Node.Configuration;

public enum NodeHostKind
{
    Cli,
    ConsoleWorker,
    WindowsService,
}
