namespace Evviren.Contracts.Agent.Work;

/// <summary>
/// The record has no members, so a work lease request carries no fields of its own.
/// </summary>
public sealed record LeaseAgentWorkRequest;
