using Evviren.Node.Configuration;
using Evviren.Node.DependencyInjection;
using Evviren.Node.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Settings come from appsettings.json beside the program, the environment
        // (Node__RootPath) and the command line, so the service and the CLI share one root.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var isWindowsService = WindowsServiceHelpers.IsWindowsService();

        builder.Services.AddNodeRuntime(
            builder.Configuration,
            builder.Environment,
            isWindowsService ? NodeHostKind.WindowsService : NodeHostKind.ConsoleWorker);

        if (isWindowsService)
        {
            builder.Services.AddWindowsService(options => options.ServiceName = "Evviren.Node");
        }

        builder.Services.AddHostedService<NodeQueueService>();

        await builder.Build().RunAsync();
    }
}
