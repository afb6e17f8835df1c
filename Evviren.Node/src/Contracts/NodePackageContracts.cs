/*
 * Defines the request sent to a node package and the result it returns, both stamped with the v1
 * protocol string by default. A request names a command, an installation, a layout, an optional
 * component package and raw JSON parameters. A result reports success or an error message, an
 * optional installed manifest, and whether to remove the installation.
 */
using System.Text.Json;
using Evviren.Node.Installations;

namespace Evviren.Node.Contracts;

public sealed record NodePackageRequest
{
    public string Protocol { get; init; } = NodePackageProtocol.Version;

    public required string Command { get; init; }

    public required string InstallationId { get; init; }

    public required NodePackageLayout Layout { get; init; }

    public NodePackageReference? ComponentPackage { get; init; }

    public NodePackageExecutionOptions Options { get; init; } = new();

    /// <summary>
    /// Kept as an unparsed JSON element, and null when no parameters are supplied.
    /// </summary>
    public JsonElement? Parameters { get; init; }
}

public sealed record NodePackageResult
{
    public string Protocol { get; init; } = NodePackageProtocol.Version;

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public InstalledComponentManifest? Manifest { get; init; }

    public bool RemoveInstallation { get; init; }
}

public static class NodePackageProtocol
{
    public const string Version = "evviren.node-package.v1";
}

public enum RestartPolicy
{
    Never,
    OnFailure,
    Always,
}
