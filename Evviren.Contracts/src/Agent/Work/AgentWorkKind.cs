/*
 * Names two kinds of agent work numbered from one, so a default value of zero names neither.
 */
namespace Evviren.Contracts.Agent.Work;

public enum AgentWorkKind
{
    Job = 1,
    TransientCommand = 2
}
