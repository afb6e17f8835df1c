/*
 * Opens a zip node package and hashes its bytes with SHA-256, checking the hash against an
 * optional expected value. It then reads and validates the evviren-package.json descriptor from
 * the archive root and pairs the descriptor version with the hash as the release identity.
 * Extraction is a separate step that takes the NodePackage returned by Read and unpacks the whole
 * archive into a release directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

using Evviren.Node.Contracts;
using Evviren.Node.Serialization;

namespace Evviren.Node.Packages;

public sealed class NodePackageReader
{
    public async Task<NodePackage> Read(
        string packagePath,
        string? expectedSha256,
        CancellationToken ct)
    {
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("Package file was not found.", packagePath);
        }

        // The hash covers the whole zip file as lowercase hex, and the comparison below ignores
        // case, so an uppercase expected value also matches.
        var contentHash = await ComputeSha256Async(packagePath, ct);

        // A null, blank or 'temporary' expected value skips the check, and only a differing value
        // throws.
        if (!string.IsNullOrWhiteSpace(expectedSha256) &&
            !string.Equals(expectedSha256, "temporary", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(expectedSha256, contentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Package SHA256 mismatch. Expected: {expectedSha256}, Actual: {contentHash}");
        }

        var descriptor = await ReadDescriptor(packagePath, ct);
        ValidateDescriptor(descriptor);

        var release = new NodeReleaseIdentity(descriptor.Version, contentHash);

        return new NodePackage(packagePath, descriptor, release);
    }

    public void ExtractToDirectory(NodePackage package, string destinationDirectory, bool force)
    {
        // When force is set, an existing directory is deleted with all its contents; otherwise the
        // call fails.
        if (Directory.Exists(destinationDirectory))
        {
            if (!force)
            {
                throw new InvalidOperationException(
                    $"Release directory already exists: {destinationDirectory}. Use force=true to recreate it.");
            }

            Directory.Delete(destinationDirectory, recursive: true);
        }

        Directory.CreateDirectory(destinationDirectory);

        ZipFile.ExtractToDirectory(package.PackagePath, destinationDirectory);
    }

    private static async Task<NodePackageDescriptor> ReadDescriptor(
        string packagePath,
        CancellationToken ct)
    {
        await using var stream = File.OpenRead(packagePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

        // Backslashes become slashes, then the full entry name must equal the descriptor name. So
        // only an entry at the archive root matches, never one inside a subfolder.
        var entry = archive.Entries.FirstOrDefault(x =>
            string.Equals(
                x.FullName.Replace('\\', '/'),
                "evviren-package.json",
                StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "Package must contain evviren-package.json in the zip root.");

        await using var entryStream = entry.Open();

        return await JsonSerializer.DeserializeAsync<NodePackageDescriptor>(
            entryStream,
            SerializerOptions.Default,
            ct)
            ?? throw new InvalidOperationException("Package descriptor is empty or invalid.");
    }

    /// <summary>
    /// Only packageId, version and entryPoint are required; the other descriptor fields may stay
    /// empty.
    /// </summary>
    private static void ValidateDescriptor(NodePackageDescriptor descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor.PackageId))
        {
            throw new InvalidOperationException("Package descriptor field 'packageId' is required.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Version))
        {
            throw new InvalidOperationException("Package descriptor field 'version' is required.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.EntryPoint))
        {
            throw new InvalidOperationException("Package descriptor field 'entryPoint' is required.");
        }

        // These two checks keep entryPoint a relative path without parent steps, e.g. bin/app.dll
        // passes while ../app.dll or /opt/app.dll is rejected.
        if (descriptor.EntryPoint.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Package descriptor field 'entryPoint' cannot contain '..'.");
        }

        if (Path.IsPathRooted(descriptor.EntryPoint))
        {
            throw new InvalidOperationException("Package descriptor field 'entryPoint' cannot be rooted.");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
