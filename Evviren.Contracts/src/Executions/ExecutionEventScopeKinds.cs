/*
 * Holds seven hyphenated lowercase constants naming execution event scope kinds: process runs,
 * process step runs, data flow runs, data flow operation runs, jobs, job attempts and job leases.
 */
namespace Evviren.Contracts.Executions;

public static class ExecutionEventScopeKinds
{
    public const string ProcessRun = "process-run";
    public const string ProcessStepRun = "process-step-run";
    public const string DataFlowRun = "data-flow-run";
    public const string DataFlowOperationRun = "data-flow-operation-run";
    public const string Job = "job";
    public const string JobAttempt = "job-attempt";
    public const string JobLease = "job-lease";
}
