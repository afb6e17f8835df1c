/*
 * Binds one lease's uuid and token to the API client so that handlers can post observations
 * without handling lease credentials. Each Report call passes the whole list to a single
 * ReportObservations call.
 */
using Evviren.Agent.Worker.Client;
using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Contracts.Agent.Jobs.Observations;

namespace Evviren.Agent.Worker.Jobs.Observations;

/// <summary>
/// Sends observations for one lease to the control service.
/// </summary>
public sealed class AgentJobObservationReporter
{
    private readonly AgentApiClient ApiClient;
    private readonly LeaseJobResponse Lease;

    public AgentJobObservationReporter(AgentApiClient apiClient, LeaseJobResponse lease)
    {
        ApiClient = apiClient;
        Lease = lease;
    }

    public Task Report(IReadOnlyList<ReportProcessObservationItem> observations, CancellationToken ct)
    {
        // The lease uuid goes in as the call's first argument and the token inside the request
        // body.
        return ApiClient.ReportObservations(
            Lease.LeaseUuid,
            new ReportProcessObservationRequest(Lease.LeaseToken, observations),
            ct);
    }
}
