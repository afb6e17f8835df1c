/*
 * Immutable record whose only member is the lease token to renew.
 */
namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record RenewJobLeaseRequest(string LeaseToken);
