/*
 * Builds and runs the agent's generic host. It decides whether the process runs as a Windows
 * service, then sets the content root and logging to match. It registers the installation layout,
 * options validated at startup, the API HTTP client, job and transient-command handlers, and the
 * Worker hosted service, then blocks in Run. A "--config" argument forces console mode, and the
 * value after it picks the installation layout.
 */
using System.Linq;
using Evviren.Agent.Worker;
using Evviren.Agent.Worker.Client;
using Evviren.Agent.Worker.Configuration;
using Evviren.Agent.Worker.ControlPlane;
using Evviren.Agent.Worker.Jobs;
using Evviren.Agent.Worker.Jobs.Sql;
using Evviren.Agent.Worker.Jobs.TestPing;
using Evviren.Agent.Worker.Jobs.Wapro;
using Evviren.Agent.Worker.TransientCommands;
using Evviren.Node.Abstractions.Installations;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

internal class Program
{
    private static void Main(string[] args)
    {
        // The flag is matched without regard to case, and its presence alone turns off service
        // detection.
        var hasExternalConfigArgument = args.Any(arg =>
            string.Equals(arg, "--config", StringComparison.OrdinalIgnoreCase));
        var runningAsWindowsService = !hasExternalConfigArgument && WindowsServiceHelpers.IsWindowsService();

        // As a service, the executable's directory becomes the content root, so configuration is
        // looked up next to the binary rather than in the working directory.
        var settings = new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = runningAsWindowsService
                ? AppContext.BaseDirectory
                : Directory.GetCurrentDirectory()
        };

        var builder = Host.CreateApplicationBuilder(settings);
        var services = builder.Services;

        if (runningAsWindowsService)
        {
            services.AddWindowsService(options =>
            {
                options.ServiceName = builder.Configuration["WindowsService:ServiceName"] ?? "Evviren.Agent.Worker";
            });
        }
        else
        {
            // Console mode replaces the default providers with one console logger whose timestamps
            // carry milliseconds.
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(options =>
            {
                options.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff ";
            });
        }

        builder.AddExternalConfiguration();
        // The layout is resolved once at startup and shared as a singleton.
        services.AddSingleton(ResolveInstallationLayout(args, builder.Environment.ContentRootPath));
        builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
        services.AddControlPlane(builder.Configuration);
        builder.Services.AddOptions<AgentSqlConnectionOptions>()
            .Bind(builder.Configuration.GetSection("AgentSql"))
            .ValidateOnStart();
        builder.Services.AddSingleton<IValidateOptions<AgentSqlConnectionOptions>, AgentSqlConnectionOptionsValidator>();

        builder.Services.AddHttpClient<AgentApiClient>(client =>
            {
                // This removes HttpClient's default 100-second limit, so any time bound on API
                // calls must come from cancellation tokens.
                client.Timeout = Timeout.InfiniteTimeSpan;
            })
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                // Options are read when the primary handler is built, not when the client is
                // registered.
                var options = serviceProvider.GetRequiredService<IOptions<AgentOptions>>().Value;
                var handler = new HttpClientHandler();

                if (options.AllowInvalidServerCertificate)
                {
                    handler.ServerCertificateCustomValidationCallback =
                        HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                return handler;
            });

        services.AddSingleton<AgentJobDispatcher>();
        // Several registrations under one interface make IEnumerable<IAgentJobHandler> resolve to
        // all three, in registration order.
        services.AddSingleton<IAgentJobHandler, TestPingJobHandler>();
        services.AddSingleton<IAgentJobHandler, ExecuteSqlJobHandler>();
        services.AddSingleton<IAgentJobHandler, WaproProductImagePreparationJobHandler>();
        services.AddSingleton<ISqlCommandExecutor, SqlCommandExecutor>();
        services.AddSingleton<AgentTransientCommandDispatcher>();
        services.AddSingleton<IAgentTransientCommandHandler, ExecuteSqlTransientCommandHandler>();
        builder.Services.AddHostedService<Worker>();
        var host = builder.Build();
        // Run blocks until the host shuts down.
        host.Run();
    }

    private static NodeInstallationLayout ResolveInstallationLayout(string[] args, string contentRootPath)
    {
        var configPath = TryGetArgumentValue(args, "--config");
        // A missing or whitespace-only value falls back to the content root.
        return string.IsNullOrWhiteSpace(configPath)
            ? NodeInstallationLayoutFactory.FromInstallationRoot(contentRootPath)
            : NodeInstallationLayoutFactory.FromConfigurationPath(configPath);
    }

    private static string? TryGetArgumentValue(string[] args, string name)
    {
        for (var index = 0; index < args.Length; index++)
        {
            if (!string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first match counts: ["--config", "a.json"] gives "a.json", while a trailing
            // ["--config"] gives null.
            return index + 1 < args.Length
                ? args[index + 1]
                : null;
        }

        return null;
    }
}
