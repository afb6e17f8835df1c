using Evviren.Common.Json;
using Evviren.Common.Packages;

namespace Evviren.Node.Contracts;

public static class NodePackageProtocol
{
    /// <summary>
    /// Packages and host must agree on this exact string; changing it breaks existing packages.
    /// </summary>
    public const string Version = "evviren.node-package.v1";
}

/// <summary>
/// Never is the default member, so an unset policy means no restart.
/// </summary>
public enum RestartPolicy
{
    Never,
    OnFailure,
    Always,
}
