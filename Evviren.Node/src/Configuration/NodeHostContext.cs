/*
 * Describes how the node is hosted and derives its default data root under the machine-wide
 * application data folder. Only the Development environment splits roots by host kind.
 */
namespace Evviren.Node.Configuration;

public sealed record NodeHostContext
{
    public required NodeHostKind Kind { get; init; }

    public required string EnvironmentName { get; init; }
}

public static class NodeDefaultPaths
{
    public static string GetDefaultRootPath(NodeHostContext context)
    {
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // The environment name is compared case-insensitively, so "development" also counts; any
        // other name, such as "Production", gets Evviren/Node whatever the host kind.
        if (!string.Equals(context.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(commonData, "Evviren", "Node");

        // In Development a Windows service gets NodeDevService and any other host gets NodeDev,
        // keeping their files apart.
        return context.Kind == NodeHostKind.WindowsService
            ? Path.Combine(commonData, "Evviren", "NodeDevService")
            : Path.Combine(commonData, "Evviren", "NodeDev");
    }
}
