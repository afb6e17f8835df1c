namespace Evviren.Node.Contracts;

/// <summary>
/// Where a package zip lives (file or http(s) URL) and the SHA256 it must have; an empty or
/// "temporary" hash skips the check.
/// </summary>
public sealed record NodePackageReference
{
    public required string Url { get; init; }

    public string? Sha256 { get; init; }
}
