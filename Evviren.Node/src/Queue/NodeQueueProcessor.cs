/*
 * Carries out a deserialized queue item according to its Operation string: run a package, or
 * start, stop or restart an installed instance. Each path resolves the installation layout from
 * InstallationId. Start and stop load the saved manifest from the registry and hand it to the
 * process supervisor, and throw when no manifest exists. Exceptions are not caught here; they
 * reach the caller.
 */
using Evviren.Common;
using Evviren.Node.Contracts;
using Evviren.Node.Installations;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Runtime;
using Microsoft.Extensions.Logging;

namespace Evviren.Node.Queue;

public sealed class NodeQueueProcessor
{
    private readonly ExternalNodePackageRunner PackageRunner;
    private readonly NodeInstallationLayoutProvider LayoutProvider;
    private readonly InstallationRegistry InstallationRegistry;
    private readonly ManagedProcessSupervisor ProcessSupervisor;
    private readonly OptimizedLogger<NodeQueueProcessor> Logger;

    public NodeQueueProcessor(
        ExternalNodePackageRunner packageRunner,
        NodeInstallationLayoutProvider layoutProvider,
        InstallationRegistry installationRegistry,
        ManagedProcessSupervisor processSupervisor,
        ILogger<NodeQueueProcessor> logger)
    {
        PackageRunner = packageRunner;
        LayoutProvider = layoutProvider;
        InstallationRegistry = installationRegistry;
        ProcessSupervisor = processSupervisor;
        Logger = new OptimizedLogger<NodeQueueProcessor>(logger);
    }

    public Task Process(NodeQueueItem item, CancellationToken ct)
    {
        Logger.LogInformation(
            "Processing node queue item. RequestId: {RequestId}, Operation: {Operation}, InstallationId: {InstallationId}",
            item.RequestId,
            item.Operation,
            item.InstallationId);

        // String switch matching is exact and case-sensitive. Because Process is not async, an
        // unknown operation throws directly from the call rather than through a faulted task.
        return item.Operation switch
        {
            NodeQueueOperations.ExecutePackage => ExecutePackage(item, ct),
            NodeQueueOperations.StartInstance => StartInstance(item, ct),
            NodeQueueOperations.StopInstance => StopInstance(item, ct),
            NodeQueueOperations.RestartInstance => RestartInstance(item, ct),
            _ => throw new InvalidOperationException(
                $"Unsupported node queue operation: {item.Operation}")
        };
    }

    private async Task ExecutePackage(NodeQueueItem item, CancellationToken ct)
    {
        var layout = LayoutProvider.GetLayout(item.InstallationId);

        var result = await PackageRunner.Run(item, layout, ct);

        // A result that has a manifest and also asks for removal is saved first, then deleted.
        if (result.Manifest is not null)
        {
            await InstallationRegistry.Save(layout, result.Manifest, ct);
        }

        if (result.RemoveInstallation)
        {
            InstallationRegistry.Delete(layout);
        }
    }

    private async Task StartInstance(NodeQueueItem item, CancellationToken ct)
    {
        var layout = LayoutProvider.GetLayout(item.InstallationId);
        // A null manifest means the installation is not registered, so the start is refused.
        var manifest = await InstallationRegistry.TryRead(layout, ct)
            ?? throw new InvalidOperationException(
                $"Instance is not installed. InstallationId: {item.InstallationId}");

        Logger.LogInformation(
            "Start instance requested. InstallationId: {InstallationId}, Process: {ProcessId}",
            item.InstallationId,
            manifest.Process?.Id);

        await ProcessSupervisor.Start(layout, manifest, ct);
    }

    private async Task StopInstance(NodeQueueItem item, CancellationToken ct)
    {
        var layout = LayoutProvider.GetLayout(item.InstallationId);
        var manifest = await InstallationRegistry.TryRead(layout, ct)
            ?? throw new InvalidOperationException(
                $"Instance is not installed. InstallationId: {item.InstallationId}");

        Logger.LogInformation(
            "Stop instance requested. InstallationId: {InstallationId}, Process: {ProcessId}",
            item.InstallationId,
            manifest.Process?.Id);

        await ProcessSupervisor.Stop(layout, manifest, ct);
    }

    /// <summary>
    /// Runs sequentially: if StopInstance throws, no start is attempted. Each step rereads the
    /// manifest on its own.
    /// </summary>
    private async Task RestartInstance(NodeQueueItem item, CancellationToken ct)
    {
        await StopInstance(item, ct);
        await StartInstance(item, ct);
    }
}
