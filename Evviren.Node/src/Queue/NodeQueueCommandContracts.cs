/*
 * Declares the outcome values for waiting on a queued command, and the string names of the queued
 * package and instance operations.
 */
using System.Collections.Generic;
using Evviren.Node.Contracts;

namespace Evviren.Node.Queue;

/// <summary>
/// Waiting ends in exactly one of these outcomes; a timeout is its own value, separate from Failed.
/// </summary>
public enum NodeQueueCommandWaitStatus
{
    Completed,
    Failed,
    TimedOut,
}

public static class NodeQueueOperations
{
    public const string ExecutePackage = "execute-package";
    public const string StartInstance = "start-instance";
    public const string StopInstance = "stop-instance";
    public const string RestartInstance = "restart-instance";
}
