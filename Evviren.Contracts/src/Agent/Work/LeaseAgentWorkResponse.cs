/*
 * Carries one leased unit of agent work, either a job or a transient command, with Kind telling
 * which payload is filled.
 */
using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Contracts.Agent.TransientCommands;

namespace Evviren.Contracts.Agent.Work;

public sealed record LeaseAgentWorkResponse(
    AgentWorkKind Kind,
    LeaseJobResponse? Job,
    LeaseTransientCommandResponse? TransientCommand)
{
    /// <summary>
    /// Leaves TransientCommand null so that Kind matches the only payload set.
    /// </summary>
    public static LeaseAgentWorkResponse FromJob(LeaseJobResponse job) =>
        new(AgentWorkKind.Job, job, null);

    public static LeaseAgentWorkResponse FromTransientCommand(LeaseTransientCommandResponse command) =>
        new(AgentWorkKind.TransientCommand, null, command);
}
