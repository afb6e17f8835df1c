using Evviren.Node.Cli;
using Evviren.Node.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The command line is left out of configuration; it belongs to NodeCli. Settings come from
        // appsettings.json beside the program and the environment (Node__RootPath), as for the
        // node service.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        // Only warnings and up, on stderr, so the command's own output stays clean.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        builder.Services.AddNodeQueueClient(builder.Configuration, builder.Environment);

        using var host = builder.Build();

        return await host.Services.GetRequiredService<NodeCli>().Run(args, CancellationToken.None);
    }
}
