/*
 * Groups the job lease, API client, logger, job log and observation reporter into one value passed
 * to job execution.
 */
using Evviren.Agent.Worker.Client;
using Evviren.Agent.Worker.Jobs.Observations;
using Evviren.Contracts.Agent.Jobs.Leasing;
using Microsoft.Extensions.Logging;

namespace Evviren.Agent.Worker.Jobs;

/// <summary>
/// As a positional record, it compares equal to another context only when all five members are
/// equal.
/// </summary>
public sealed record AgentJobExecutionContext(
    LeaseJobResponse Lease,
    AgentApiClient ApiClient,
    ILogger Logger,
    AgentJobLog JobLog,
    AgentJobObservationReporter Observations);
