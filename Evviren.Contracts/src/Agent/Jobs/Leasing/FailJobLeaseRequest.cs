/*
 * Immutable record carrying a lease token plus an error code and message.
 */
namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record FailJobLeaseRequest(
    string LeaseToken,
    string ErrorCode,
    string ErrorMessage);
