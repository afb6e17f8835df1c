/*
 * Holds two lowercase string constants naming the execution event delivery modes.
 */
namespace Evviren.Contracts.Executions;

public static class ExecutionEventDeliveryModes
{
    public const string All = "all";
    public const string LatestCurrent = "latest-current";
}
