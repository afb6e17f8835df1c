/*
 * Records describing a node package: the descriptor fields read from it, its location on disk, and
 * a release identity built from version and content hash.
 */
using System.Runtime.CompilerServices;

using Evviren.Common;

namespace Evviren.Node.Packages;

public sealed record NodePackageDescriptor
{
    public string PackageId { get; init; } = "";
    public string PackageKind { get; init; } = "";
    public string ComponentKind { get; init; } = "";
    public string Version { get; init; } = "";
    public string Runtime { get; init; } = "";
    public string EntryPoint { get; init; } = "";
    public string? Protocol { get; init; }
    public string? Description { get; init; }
}

public sealed record NodePackage(
    string PackagePath,
    NodePackageDescriptor Descriptor,
    NodeReleaseIdentity Release);

public sealed record NodeReleaseIdentity(
    string Version,
    string ContentHash)
{
    /// <summary>
    /// Takes the first eight characters, or the whole hash if shorter. For example, version 1.2.0
    /// with hash ab12cd34ef… gives 1.2.0_ab12cd34 before sanitizing.
    /// </summary>
    public string ShortHash => ContentHash[..Math.Min(8, ContentHash.Length)];
    public string ReleaseId => Sanitizer.FileName($"{Version}_{ShortHash}");
}
