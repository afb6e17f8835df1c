/*
 * Request to watch execution events within one scope, optionally resuming after a given sequence
 * number.
 */
namespace Evviren.Contracts.Executions;

public sealed record WatchExecutionEventsRequest
{
    public required string ScopeKind { get; init; }
    public required Guid ScopeUuid { get; init; }
    public long? AfterSequence { get; init; }
    public bool StopWhenTerminal { get; init; } = true;
    public string DeliveryMode { get; init; } = ExecutionEventDeliveryModes.All;
}
