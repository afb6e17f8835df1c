using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Contracts;

namespace Evviren.Node.Runtime;

public sealed class ManagedProcessSupervisor
{
    public Task Start(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
        => throw new NotImplementedException();

    public Task Stop(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
        => throw new NotImplementedException();
}
