namespace Evviren.Contracts.Agent.TransientCommands;

/// <summary>
/// Response from the lease endpoint.
/// </summary>
public sealed record LeaseTransientCommandResponse(
    Guid CommandUuid,
    string CommandToken,
    string JobType,
    string PayloadJson);
