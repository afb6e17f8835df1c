/*
 * Init-only scope request whose two required properties must be set at creation.
 */
namespace Evviren.Contracts.Executions;

public sealed record ExecutionEventScopeRequest
{
    public required string ScopeKind { get; init; }

    public required Guid ScopeUuid { get; init; }
}
