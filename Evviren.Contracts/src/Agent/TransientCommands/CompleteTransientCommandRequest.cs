/*
 * Record that pairs a command token with its result, held as a JSON string.
 */
namespace Evviren.Contracts.Agent.TransientCommands;

public sealed record CompleteTransientCommandRequest(
    string CommandToken,
    string ResultJson);
