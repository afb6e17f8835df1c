using System.Security.Cryptography;
using System.Text;

namespace Evviren.Node.Runtime;

public static class NodeControlPipeNames
{
    /// <summary>
    /// One stable name per installation root and id; a short hash keeps it within the length of a
    /// Unix socket path.
    /// </summary>
    public static string ForInstallation(string rootPath, string installationId)
    {
        var key = $"{Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}|{installationId}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToLowerInvariant()));

        return $"evviren-node-{Convert.ToHexString(hash, 0, 8).ToLowerInvariant()}";
    }
}
