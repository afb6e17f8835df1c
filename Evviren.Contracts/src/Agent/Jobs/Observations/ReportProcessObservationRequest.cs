/*
 * Immutable record pairing a lease token with a read-only list of observation items.
 */
using System.Collections.Generic;

namespace Evviren.Contracts.Agent.Jobs.Observations;

public sealed record ReportProcessObservationRequest(
    string LeaseToken,
    IReadOnlyList<ReportProcessObservationItem> Observations);
