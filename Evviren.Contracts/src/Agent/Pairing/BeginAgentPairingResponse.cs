/*
 * Immutable positional record holding the session id, codes, token, API key, verification path and
 * expiry time.
 */
namespace Evviren.Contracts.Agent.Pairing;

public sealed record BeginAgentPairingResponse(
    Guid SessionUuid,
    string UserCode,
    string PairingToken,
    string ApiKey,
    string VerificationPath,
    DateTimeOffset ExpiresAt);
