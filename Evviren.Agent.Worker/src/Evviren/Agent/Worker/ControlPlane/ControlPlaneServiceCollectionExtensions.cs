using Evviren.ControlPlane.Client;
using Evviren.Node.Abstractions.Installations;

namespace Evviren.Agent.Worker.ControlPlane;

public static class ControlPlaneServiceCollectionExtensions
{
    /// <summary>
    /// Registers the control plane client and, when the configuration's node:pipeName is set, the
    /// node control pipe server. The installation id falls back to the installation layout's.
    /// </summary>
    public static IServiceCollection AddControlPlane(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddControlPlaneClient(configuration);

        var pipeName = configuration["node:pipeName"];

        if (!string.IsNullOrWhiteSpace(pipeName))
        {
            var installationId = configuration["node:installationId"];

            services.AddHostedService(serviceProvider => new NodeControlPipeServer(
                pipeName,
                string.IsNullOrWhiteSpace(installationId)
                    ? serviceProvider.GetRequiredService<NodeInstallationLayout>().InstallationId
                    : installationId,
                serviceProvider.GetRequiredService<IHostApplicationLifetime>(),
                serviceProvider.GetRequiredService<ILogger<NodeControlPipeServer>>()));
        }

        return services;
    }
}
