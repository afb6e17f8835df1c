/*
 * Record carrying a lease status string; the agent id and name are nullable.
 */
namespace Evviren.Contracts.Agent.Pairing;

public sealed record LeaseAgentPairingResponse(
    string Status,
    Guid? AgentUuid,
    string? AgentName);
