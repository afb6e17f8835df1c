/*
 * Registers the node's services in a dependency injection container for two host setups. A shared
 * base step binds NodeOptions from configuration and adds the host context and path provider. The
 * queue client setup always runs it as a CLI host, while the runtime setup passes on the caller's
 * host kind. Both setups add the installation layout provider, installation registry, process
 * discovery and queue file store. The client also adds a command waiter and NodeCli; the runtime
 * adds package reading, resolving and running, process supervision and a queue processor.
 */
using Evviren.Node.Cli;
using Evviren.Node.Configuration;
using Evviren.Node.Installations;
using Evviren.Node.Queue;
using Evviren.Node.Runtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Evviren.Node.Packages;

namespace Evviren.Node.DependencyInjection;

public static class NodeServiceCollectionExtensions
{
    public static IServiceCollection AddNodeBase(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment,
        NodeHostKind hostKind)
    {
        // Binds NodeOptions to the section named by NodeOptions.DefaultSectionName; a missing
        // section leaves the options at their defaults.
        services.Configure<NodeOptions>(configuration.GetSection(NodeOptions.DefaultSectionName));
        // Registered as a ready-made instance, so the host kind and environment name are fixed
        // when this method runs.
        services.AddSingleton(new NodeHostContext
        {
            Kind = hostKind,
            EnvironmentName = environment.EnvironmentName
        });
        services.AddSingleton<NodePathProvider>();

        return services;
    }
    
    public static IServiceCollection AddNodeQueueClient(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        AddNodeBase(services, configuration, environment, NodeHostKind.Cli);

        services.AddSingleton<NodeInstallationLayoutProvider>();
        services.AddSingleton<InstallationRegistry>();

        services.AddSingleton<ManagedProcessDiscovery>();
        services.AddSingleton<NodeQueueFileStore>();
        services.AddSingleton<NodeQueueCommandWaiter>();

        services.AddSingleton<NodeCli>();

        return services;
    }

    public static IServiceCollection AddNodeRuntime(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment,
        NodeHostKind hostKind)
    {
        AddNodeBase(services, configuration, environment, hostKind);

        services.AddSingleton<NodePackageReader>();
        services.AddSingleton<NodePackageResolver>();
        services.AddSingleton<ExternalNodePackageRunner>();
        services.AddSingleton<ManagedProcessDiscovery>();
        services.AddSingleton<ManagedProcessSupervisor>();

        services.AddSingleton<NodeInstallationLayoutProvider>();
        services.AddSingleton<InstallationRegistry>();

        services.AddSingleton<NodeQueueFileStore>();
        services.AddSingleton<NodeQueueProcessor>();

        return services;
    }
}
