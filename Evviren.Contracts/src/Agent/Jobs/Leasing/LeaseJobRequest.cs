/*
 * Declares an empty sealed record; with no fields, any two instances compare equal.
 */
namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record LeaseJobRequest;
