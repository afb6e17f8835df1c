/*
 * Saves, reads and deletes an installation's component manifest as JSON at the layout's manifest
 * path, using the shared serializer options.
 */
using System.Text.Json;
using Evviren.Node.Contracts;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Serialization;

namespace Evviren.Node.Installations;

public sealed class InstallationRegistry
{
    public async Task Save(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
    {
        Directory.CreateDirectory(layout.RootPath);

        // The manifest is first written to a sibling .tmp file and only then moved over the real
        // path, so the real path never holds a partly written manifest.
        var temporaryPath = layout.ManifestPath + ".tmp";

        // The using block closes the stream before the replace or move below, and those steps need
        // the temporary file released.
        await using (var stream = File.Create(temporaryPath))
            await JsonSerializer.SerializeAsync(stream, manifest, SerializerOptions.Default, ct);

        if (File.Exists(layout.ManifestPath))
            File.Replace(temporaryPath, layout.ManifestPath, destinationBackupFileName: null);
        else
            File.Move(temporaryPath, layout.ManifestPath);
    }

    /// <summary>
    /// Returns null when no manifest file exists; a file holding JSON null also yields null, while
    /// malformed JSON throws.
    /// </summary>
    public async Task<InstalledComponentManifest?> TryRead(NodeInstallationLayout layout, CancellationToken ct)
    {
        if (!File.Exists(layout.ManifestPath))
            return null;

        await using var stream = File.OpenRead(layout.ManifestPath);
        return await JsonSerializer.DeserializeAsync<InstalledComponentManifest>(stream, SerializerOptions.Default, ct);
    }

    public void Delete(NodeInstallationLayout layout)
    {
        if (File.Exists(layout.ManifestPath))
            File.Delete(layout.ManifestPath);
    }
}
