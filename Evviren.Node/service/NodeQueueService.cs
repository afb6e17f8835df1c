using Evviren.Common;
using Evviren.Node.Configuration;
using Evviren.Node.Installations;
using Evviren.Node.Queue;
using Evviren.Node.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evviren.Node.Service;

/// <summary>
/// Starts the AutoStart instances, then takes pending queue files in name order and processes
/// them one at a time, moving each to done or failed.
/// </summary>
public sealed class NodeQueueService : BackgroundService
{
    private readonly NodeQueueFileStore QueueFileStore;
    private readonly NodeQueueProcessor QueueProcessor;
    private readonly NodePathProvider PathProvider;
    private readonly NodeInstallationLayoutProvider LayoutProvider;
    private readonly InstallationRegistry InstallationRegistry;
    private readonly ManagedProcessSupervisor ProcessSupervisor;
    private readonly NodeQueueOptions QueueOptions;
    private readonly OptimizedLogger<NodeQueueService> Logger;

    public NodeQueueService(
        NodeQueueFileStore queueFileStore,
        NodeQueueProcessor queueProcessor,
        NodePathProvider pathProvider,
        NodeInstallationLayoutProvider layoutProvider,
        InstallationRegistry installationRegistry,
        ManagedProcessSupervisor processSupervisor,
        IOptions<NodeOptions> options,
        ILogger<NodeQueueService> logger)
    {
        QueueFileStore = queueFileStore;
        QueueProcessor = queueProcessor;
        PathProvider = pathProvider;
        LayoutProvider = layoutProvider;
        InstallationRegistry = installationRegistry;
        ProcessSupervisor = processSupervisor;
        QueueOptions = options.Value.Queue;
        Logger = new OptimizedLogger<NodeQueueService>(logger);
    }

    /// <summary>
    /// Directories are created first: FileSystemWatcher throws when PendingQueuePath does not
    /// exist, and the pending scan needs the folder too.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        PathProvider.EnsureDirectories();
        Logger.LogInformation("Node service root: {RootPath}", PathProvider.RootPath);

        // Queue items wait until every AutoStart instance has been tried. A failing instance is
        // only logged, and the rest still start.
        await StartAutoStartInstances(stoppingToken);

        // The watcher only wakes the loop early; each pass scans the pending folder itself.
        using var signal = new SemaphoreSlim(0);
        // With the watcher off, a new file is picked up only on the next PollInterval tick.
        using var watcher = QueueOptions.UseFileSystemWatcher ? CreateWatcher(signal) : null;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Once stopping, files not yet taken stay pending for the next start.
            foreach (var pendingPath in QueueFileStore.GetPendingFiles().TakeWhile(_ => !stoppingToken.IsCancellationRequested))
            {
                await ProcessFile(pendingPath, stoppingToken);
            }

            try
            {
                // Whether this returns on a Release or after PollInterval, the next pass scans the
                // folder. On cancellation it returns with pending files left in place.
                await signal.WaitAsync(QueueOptions.PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Drains the extra Releases. Each created or renamed file adds one, and a single scan
            // already covers them all, so no empty passes follow.
            while (signal.Wait(0))
            {
            }
        }
    }

    private async Task ProcessFile(string pendingPath, CancellationToken ct)
    {
        // This runs before the try, so a failure to move the file leaves ProcessFile without
        // moving anything to failed.
        var processingPath = QueueFileStore.MoveToProcessing(pendingPath);

        try
        {
            var item = await QueueFileStore.ReadItem(processingPath, ct);
            await QueueProcessor.Process(item, ct);
            QueueFileStore.MoveToDone(processingPath);
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Queue item failed: {FilePath}", processingPath);
            QueueFileStore.MoveToFailed(processingPath, exception);
        }
    }

    private async Task StartAutoStartInstances(CancellationToken ct)
    {
        foreach (var layout in LayoutProvider.GetInstalledLayouts())
        {
            try
            {
                var manifest = await InstallationRegistry.TryRead(layout, ct);
                if (manifest?.Process is { AutoStart: true })
                {
                    await ProcessSupervisor.Start(layout, manifest, ct);
                }
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                Logger.LogWarning(exception, "AutoStart of instance {InstallationId} failed.", layout.InstallationId);
            }
        }
    }

    private FileSystemWatcher CreateWatcher(SemaphoreSlim signal)
    {
        var watcher = new FileSystemWatcher(PathProvider.PendingQueuePath, "*.json");
        // Renamed is counted too, so a file that gets its .json name by a rename also wakes the
        // loop.
        watcher.Created += (_, _) => signal.Release();
        watcher.Renamed += (_, _) => signal.Release();
        watcher.EnableRaisingEvents = true;
        return watcher;
    }
}
