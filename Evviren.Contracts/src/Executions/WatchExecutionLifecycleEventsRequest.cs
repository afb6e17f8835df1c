/*
 * Request to watch execution lifecycle events, optionally only those after a given sequence.
 */
namespace Evviren.Contracts.Executions;

public sealed record WatchExecutionLifecycleEventsRequest
{
    public long? AfterSequence { get; init; }
}
