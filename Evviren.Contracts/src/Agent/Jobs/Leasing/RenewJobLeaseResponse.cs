/*
 * Immutable record carrying one offset-aware timestamp for the lease's new expiry.
 */
using System;

namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record RenewJobLeaseResponse(DateTimeOffset LeaseExpiresAt);
