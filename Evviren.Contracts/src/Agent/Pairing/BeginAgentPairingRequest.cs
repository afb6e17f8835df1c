/*
 * Immutable positional record carrying the profile and suggested agent name to start pairing.
 */
namespace Evviren.Contracts.Agent.Pairing;

public sealed record BeginAgentPairingRequest(
    string Profile,
    string SuggestedAgentName);
