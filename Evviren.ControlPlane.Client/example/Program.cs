// Example of the control plane client: binds the ControlPlane settings (command line or
// environment), publishes hub ready with a new generation, then watches with no known generation
// (the notification comes back) and with that generation (null once the service's wait runs out).
//   dotnet run --project Evviren.ControlPlane.Client/example -- --ControlPlane:Enabled true
//     --ControlPlane:ApiBaseUrl http://127.0.0.1:5080 --ControlPlane:ApiKey dev-key
//     --ControlPlane:HubUuid 3f2b8c1e-0d4a-4c36-9a57-1b2c3d4e5f60

using Evviren.ControlPlane.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddControlPlaneClient(builder.Configuration);
using var host = builder.Build();

var client = host.Services.GetRequiredService<ControlPlaneClient>();
var generationUuid = Guid.NewGuid();

await client.PublishHubReady(generationUuid, DateTimeOffset.Now, CancellationToken.None);
Console.WriteLine($"Published hub {client.HubUuid} ready, generation {generationUuid}");

var notification = await client.WatchHubReady(null, CancellationToken.None);
Console.WriteLine($"Watch with no known generation: {notification}");

var next = await client.WatchHubReady(generationUuid, CancellationToken.None);
Console.WriteLine($"Watch with generation {generationUuid}: {next?.ToString() ?? "null"}");
