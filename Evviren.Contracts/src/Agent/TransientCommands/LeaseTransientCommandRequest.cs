namespace Evviren.Contracts.Agent.TransientCommands;

/// <summary>
/// The record has no members, so a transient command lease request carries no fields of its own.
/// </summary>
public sealed record LeaseTransientCommandRequest;
