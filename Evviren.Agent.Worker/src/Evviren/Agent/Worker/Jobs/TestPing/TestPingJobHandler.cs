/*
 * Handles the three ping-parallel test job types by waiting briefly, then echoing the lease's
 * identity, type and raw payload as an anonymous result object.
 */
using Evviren.Contracts.Processes.TestPingParallel;

namespace Evviren.Agent.Worker.Jobs.TestPing;

/// <summary>
/// Test handler для e2e-команд Test.Ping.
/// Минимальный handler для подтверждения маршрутизации.
/// </summary>
public sealed class TestPingJobHandler : IAgentJobHandler
{
    private static readonly HashSet<string> SupportedJobTypes =
    [
        TestPingParallelJobTypes.PingA,
        TestPingParallelJobTypes.PingB,
        TestPingParallelJobTypes.Aggregate
    ];

    public bool CanHandle(string jobType)
    {
        return SupportedJobTypes.Contains(jobType);
    }

    public async Task<object?> Execute(
        AgentJobExecutionContext context,
        CancellationToken ct)
    {
        var job = context.Lease;

        // The 250 ms delay observes ct, so a cancellation ends the job with an exception instead
        // of a result.
        await Task.Delay(250, ct);

        // The payload is echoed unparsed, so any JSON text passes through.
        return new
        {
            ok = true,
            jobUuid = job.JobUuid,
            jobType = job.JobType,
            processedAt = DateTimeOffset.UtcNow,
            payload = job.PayloadJson
        };
    }
}
