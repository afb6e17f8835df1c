/*
 * Handles leased transient commands whose type it claims, returning the result as text.
 */
using Evviren.Contracts.Agent.TransientCommands;

namespace Evviren.Agent.Worker.TransientCommands;

public interface IAgentTransientCommandHandler
{
    bool CanHandle(string jobType);
    Task<string> Execute(LeaseTransientCommandResponse command, CancellationToken ct);
}
