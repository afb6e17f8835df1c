/*
 * Builds a layout of absolute installation paths from a root directory, an explicit root and id,
 * or a configuration file inside a directory under the root. The one-argument overloads work out
 * the root and id, then call the two-argument overload, which sets every folder and file name.
 */
using System;
using System.IO;

namespace Evviren.Node.Abstractions.Installations;

public static class NodeInstallationLayoutFactory
{
    public static NodeInstallationLayout FromInstallationRoot(string installationRootPath)
    {
        var rootPath = Path.GetFullPath(installationRootPath);
        // Trailing separators are trimmed first, so "/opt/node1/" yields the id "node1" rather
        // than an empty name.
        var installationId = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        return FromInstallationRoot(rootPath, installationId);
    }

    public static NodeInstallationLayout FromInstallationRoot(string installationRootPath, string installationId)
    {
        // Resolved again because callers may pass a relative root to this overload directly.
        var rootPath = Path.GetFullPath(installationRootPath);

        return new NodeInstallationLayout
        {
            InstallationId = installationId,
            RootPath = rootPath,
            VersionsPath = Path.Combine(rootPath, "versions"),
            CurrentPath = Path.Combine(rootPath, "current"),
            DataPath = Path.Combine(rootPath, "data"),
            LogsPath = Path.Combine(rootPath, "logs"),
            JobLogsPath = Path.Combine(rootPath, "logs", "jobs"),
            RuntimePath = Path.Combine(rootPath, "runtime"),
            PackagesPath = Path.Combine(rootPath, "packages"),
            ManifestPath = Path.Combine(rootPath, "installation.json")
        };
    }

    public static NodeInstallationLayout FromConfigurationPath(string configurationPath)
    {
        // For "/opt/node1/config/node.json" this gives "/opt/node1/config", whose parent
        // "/opt/node1" becomes the root.
        var configurationDirectory = Path.GetDirectoryName(Path.GetFullPath(configurationPath))
            ?? throw new InvalidOperationException($"Cannot resolve configuration directory from path: {configurationPath}");
        var installationRoot = Directory.GetParent(configurationDirectory)?.FullName;

        // The parent is null when the configuration directory is itself a filesystem root.
        if (installationRoot is null)
        {
            throw new InvalidOperationException($"Cannot resolve installation root from configuration path: {configurationPath}");
        }

        return FromInstallationRoot(installationRoot);
    }
}
