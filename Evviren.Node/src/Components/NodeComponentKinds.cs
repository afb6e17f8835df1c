/*
 * Holds the string constant that names the agent component kind.
 */
using Evviren.Node.Configuration;

namespace Evviren.Node.Components;

public static class NodeComponentKinds
{
    public const string Agent = "agent";
}
