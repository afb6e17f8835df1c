/*
 * Record that pairs a command token with an error code and a readable message.
 */
namespace Evviren.Contracts.Agent.TransientCommands;

public sealed record FailTransientCommandRequest(
    string CommandToken,
    string ErrorCode,
    string ErrorMessage);
