/*
 * Holds a control pipe name and a shutdown timeout, 15 seconds by default.
 */
namespace Evviren.Node.Contracts;

public sealed record ManagedProcessControlDefinition
{
    public required string PipeName { get; init; }

    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
