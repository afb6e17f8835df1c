namespace Evviren.Node.Contracts;

public sealed record NodePackageExecutionOptions
{
    /// <summary>
    /// Recreates a release folder that already exists instead of failing.
    /// </summary>
    public bool Force { get; init; }

    /// <summary>
    /// Marks the installed process to start with the node service.
    /// </summary>
    public bool Start { get; init; }
}
