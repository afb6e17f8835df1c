/*
 * Reports whether a control command succeeded, with an optional error message and node status.
 */
namespace Evviren.Node.ProcessControl;

public sealed record NodeProcessControlResponse
{
    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public NodeProcessStatus? Status { get; init; }
}
