/*
 * Resolves every node directory from one root. The root is the configured RootPath made absolute,
 * or the host default when that is null or whitespace. Each path property recomputes from RootPath
 * on every read, so the subfolders always follow the current root. EnsureDirectories creates the
 * whole tree, so call it before code expects these folders to exist.
 */
using Microsoft.Extensions.Options;

namespace Evviren.Node.Configuration;

public sealed class NodePathProvider
{
    private readonly NodeOptions Options;
    private readonly NodeHostContext HostContext;

    public string RootPath
    {
        get
        {
            var configured = Options.RootPath;

            return string.IsNullOrWhiteSpace(configured) ?
                NodeDefaultPaths.GetDefaultRootPath(HostContext) :
                Path.GetFullPath(configured);
        }
    }

    public string RuntimePath => Path.Combine(RootPath, "runtime");

    public string QueuePath => Path.Combine(RootPath, "queue");

    public string PendingQueuePath => Path.Combine(QueuePath, "pending");

    public string ProcessingQueuePath => Path.Combine(QueuePath, "processing");

    public string DoneQueuePath => Path.Combine(QueuePath, "done");

    public string FailedQueuePath => Path.Combine(QueuePath, "failed");

    public string PackagesPath => Path.Combine(RootPath, "packages");

    public string InstallationsPath => Path.Combine(RootPath, "installations");

    public string NodePackagesPath => Path.Combine(RootPath, "node-packages");

    /// <summary>
    /// This folder sits under runtime, not directly under the root.
    /// </summary>
    public string PackageRequestsPath => Path.Combine(RuntimePath, "package-requests");

    public string LogsPath => Path.Combine(RootPath, "logs");

    public NodePathProvider(
        IOptions<NodeOptions> options,
        NodeHostContext hostContext)
    {
        Options = options.Value;
        HostContext = hostContext;
    }

    public void EnsureDirectories()
    {
        // CreateDirectory also creates missing parent folders and leaves existing ones alone, so
        // repeated calls are harmless. The queue folder itself is created through its four
        // subfolders.
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(PendingQueuePath);
        Directory.CreateDirectory(ProcessingQueuePath);
        Directory.CreateDirectory(DoneQueuePath);
        Directory.CreateDirectory(FailedQueuePath);
        Directory.CreateDirectory(PackagesPath);
        Directory.CreateDirectory(InstallationsPath);
        Directory.CreateDirectory(NodePackagesPath);
        Directory.CreateDirectory(RuntimePath);
        Directory.CreateDirectory(PackageRequestsPath);
        Directory.CreateDirectory(LogsPath);
    }
}
