using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Contracts;
using Evviren.Node.Queue;

namespace Evviren.Node.Runtime;

public sealed class ExternalNodePackageRunner
{
    public Task<NodePackageResult> Run(NodeQueueItem item, NodeInstallationLayout layout, CancellationToken ct)
        => throw new NotImplementedException();
}
