/*
 * Immutable pair identifying a scope by its kind and identifier.
 */
namespace Evviren.Contracts.Executions;

public sealed record ExecutionEventScopeMessage(
    string Kind,
    Guid Uuid);
