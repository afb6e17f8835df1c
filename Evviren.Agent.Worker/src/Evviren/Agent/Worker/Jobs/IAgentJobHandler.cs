/*
 * Handles jobs it claims by type, returning an optional result object.
 */
namespace Evviren.Agent.Worker.Jobs;

public interface IAgentJobHandler
{
    bool CanHandle(string jobType);
    Task<object?> Execute(AgentJobExecutionContext context, CancellationToken ct);
}
