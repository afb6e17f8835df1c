using Evviren.Contracts.Agent.TransientCommands;

namespace Evviren.Agent.Worker.TransientCommands;

/// <summary>
/// Routes a leased transient command to the first registered handler whose CanHandle accepts its
/// job type.
/// </summary>
public sealed class AgentTransientCommandDispatcher
{
    private readonly IReadOnlyList<IAgentTransientCommandHandler> Handlers;

    public AgentTransientCommandDispatcher(IEnumerable<IAgentTransientCommandHandler> handlers)
    {
        Handlers = handlers.ToList();
    }

    /// <summary>
    /// Runs the command through its handler and returns the result JSON; a job type no handler
    /// accepts throws InvalidOperationException naming it.
    /// </summary>
    public Task<string> Dispatch(LeaseTransientCommandResponse command, CancellationToken ct)
    {
        var handler = Handlers.FirstOrDefault(candidate => candidate.CanHandle(command.JobType))
            ?? throw new InvalidOperationException(
                $"No transient command handler accepts job type: {command.JobType}");

        return handler.Execute(command, ct);
    }
}
