namespace Evviren.Node.Contracts;

/// <summary>
/// How the node's supervisor runs an installed component.
/// </summary>
public sealed record ManagedProcessDefinition
{
    public required string Id { get; init; }

    public required string ExecutablePath { get; init; }

    public required string WorkingDirectory { get; init; }

    public IReadOnlyList<string> Arguments { get; init; } = [];

    public bool AutoStart { get; init; }

    public RestartPolicy RestartPolicy { get; init; }

    /// <summary>
    /// Null when the process serves no control pipe; stop then kills it.
    /// </summary>
    public ManagedProcessControlDefinition? Control { get; init; }
}
