/*
 * Holds an installation's folder and manifest paths, copied one for one from a
 * NodeInstallationLayout, and can create those folders on disk.
 */
using Evviren.Node.Abstractions.Installations;

namespace Evviren.Node.Installations;

public sealed record NodePackageLayout
{
    public required string RootPath { get; init; }
    public required string VersionsPath { get; init; }
    public required string CurrentPath { get; init; }
    public required string DataPath { get; init; }
    public required string LogsPath { get; init; }
    public required string RuntimePath { get; init; }
    public required string ManifestPath { get; init; }

    public static NodePackageLayout Create(NodeInstallationLayout layout) =>
        new()
        {
            RootPath = layout.RootPath,
            VersionsPath = layout.VersionsPath,
            CurrentPath = layout.CurrentPath,
            DataPath = layout.DataPath,
            LogsPath = layout.LogsPath,
            RuntimePath = layout.RuntimePath,
            ManifestPath = layout.ManifestPath
        };

    /// <summary>
    /// Creates the six folders but not ManifestPath, which the registry uses as a file.
    /// Directory.CreateDirectory does nothing for a folder that already exists and creates missing
    /// parents, so calling this again is harmless.
    /// </summary>
    public void CreateDirectories()
    {
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(VersionsPath);
        Directory.CreateDirectory(CurrentPath);
        Directory.CreateDirectory(DataPath);
        Directory.CreateDirectory(LogsPath);
        Directory.CreateDirectory(RuntimePath);
    }
}
