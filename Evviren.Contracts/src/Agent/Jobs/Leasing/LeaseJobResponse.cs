/*
 * Immutable record with job and lease identifiers, token, job type, JSON payload and expiry.
 */
using System;

namespace Evviren.Contracts.Agent.Jobs.Leasing;

public sealed record LeaseJobResponse(
    Guid JobUuid,
    Guid LeaseUuid,
    string LeaseToken,
    string JobType,
    string PayloadJson,
    DateTimeOffset LeaseExpiresAt);
