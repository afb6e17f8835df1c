/*
 * Maps installation ids to folder layouts under the node's installations path and finds which
 * installations are present on disk.
 */
using Evviren.Common;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Configuration;

namespace Evviren.Node.Installations;

public sealed class NodeInstallationLayoutProvider
{
    private readonly NodePathProvider _paths;

    public NodeInstallationLayoutProvider(NodePathProvider paths)
    {
        _paths = paths;
    }

    public NodeInstallationLayout GetLayout(string installationId)
    {
        // The id goes through Sanitizer.FileName before it is used as both the folder name and the
        // layout's id.
        var safeId = Sanitizer.FileName(installationId);
        var root = Path.Combine(_paths.InstallationsPath, safeId);

        return NodeInstallationLayoutFactory.FromInstallationRoot(root, safeId);
    }

    public IReadOnlyList<NodeInstallationLayout> GetInstalledLayouts()
    {
        if (!Directory.Exists(_paths.InstallationsPath))
            return [];

        var result = new List<NodeInstallationLayout>();

        // Each subfolder name is turned back into a layout through GetLayout, and a folder is
        // skipped when it has no manifest file, so it does not count as installed.
        result.AddRange(Directory
            .EnumerateDirectories(_paths.InstallationsPath)
            .Select(Path.GetFileName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => GetLayout(x!))
            .Where(x => File.Exists(x.ManifestPath)));

        return result.AsReadOnly();
    }
}
