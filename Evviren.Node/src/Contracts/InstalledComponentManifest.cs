/*
 * Records an installed component's kind, name, package, version, release, current and data paths,
 * and an optional managed process definition.
 */
namespace Evviren.Node.Contracts;

public sealed record InstalledComponentManifest
{
    public required string Kind { get; init; }

    public required string Name { get; init; }

    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string ReleaseId { get; init; }

    public required string CurrentPath { get; init; }

    public required string DataPath { get; init; }

    public ManagedProcessDefinition? Process { get; init; }

    /// <summary>
    /// Both timestamps default to the UTC time at which the record is created unless set during
    /// initialization.
    /// </summary>
    public DateTimeOffset InstalledAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
