namespace Evviren.Agent.Worker.Jobs;

/// <summary>
/// Routes a leased job to the first registered handler whose CanHandle accepts its job type.
/// </summary>
public sealed class AgentJobDispatcher
{
    private readonly IReadOnlyList<IAgentJobHandler> Handlers;

    public AgentJobDispatcher(IEnumerable<IAgentJobHandler> handlers)
    {
        Handlers = handlers.ToList();
    }

    /// <summary>
    /// Runs the job through its handler and returns the handler's result; a job type no handler
    /// accepts throws InvalidOperationException naming it.
    /// </summary>
    public Task<object?> Dispatch(AgentJobExecutionContext context, CancellationToken ct)
    {
        var jobType = context.Lease.JobType;
        var handler = Handlers.FirstOrDefault(candidate => candidate.CanHandle(jobType))
            ?? throw new InvalidOperationException($"No job handler accepts job type: {jobType}");

        return handler.Execute(context, ct);
    }
}
