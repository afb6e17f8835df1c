/*
 * Turns a package reference URL into a local file path. File URLs are used in place, and http or
 * https URLs are downloaded into the packages directory from NodePathProvider. Any other scheme,
 * or a URL that is not absolute, is rejected.
 */
using Evviren.Node.Configuration;
using Evviren.Node.Contracts;

namespace Evviren.Node.Packages;

public sealed class NodePackageResolver
{
    private readonly NodePathProvider Paths;

    public NodePackageResolver(NodePathProvider paths)
    {
        Paths = paths;
    }

    public async Task<string> ResolveToLocalFile(
        NodePackageReference packageReference,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(packageReference.Url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"Package URL is not an absolute URI: {packageReference.Url}");
        }

        if (uri.Scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
        {
            return uri.LocalPath;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return await DownloadToPackageCache(uri, ct);
        }

        throw new InvalidOperationException($"Unsupported package URL scheme: {uri.Scheme}");
    }

    private async Task<string> DownloadToPackageCache(
        Uri uri,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Paths.PackagesPath);

        // The cached name comes from the last segment of the URL path. When the path ends in a
        // slash there is no segment, so a random package-<guid>.zip name is used instead.
        var fileName = Path.GetFileName(uri.LocalPath);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = $"package-{Guid.NewGuid():N}.zip";
        }

        var localPath = Path.Combine(Paths.PackagesPath, fileName);

        // Downloading into a .tmp file and moving it only after the copy finishes means a failed
        // download leaves any earlier file at localPath untouched.
        var tempPath = localPath + ".tmp";

        using var httpClient = new HttpClient();

        await using (var input = await httpClient.GetStreamAsync(uri, ct))
        {
            await using var output = File.Create(tempPath);

            await input.CopyToAsync(output, ct);
        }

        if (File.Exists(localPath))
        {
            File.Delete(localPath);
        }

        File.Move(tempPath, localPath);

        return localPath;
    }
}
