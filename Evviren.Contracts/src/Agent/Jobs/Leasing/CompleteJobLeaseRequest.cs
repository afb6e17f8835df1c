/*
 * Immutable record pairing a lease token with a result string carrying JSON.
 */
namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record CompleteJobLeaseRequest(string LeaseToken, string ResultJson);
