/*
 * Tests the control plane client against a control service host started with watchSeconds set to
 * 1. The client is built from in-memory configuration and publishes a hub-ready notification. It
 * then reads that notification back with no known generation. Passed the generation it just
 * published, it gets null once the watch runs out.
 */
using Evviren.ControlPlane.Client;
using Evviren.Tests.Support;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Evviren.Tests.ControlService;

public sealed class ControlPlaneClientTests
{
    [Fact]
    public async Task Published_hub_ready_is_watched_then_the_known_generation_waits_out_to_null()
    {
        await using var host = await ControlServiceHost.Start(watchSeconds: 1);
        var hubUuid = Guid.NewGuid();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ControlPlane:Enabled"] = "true",
                ["ControlPlane:ApiBaseUrl"] = host.BaseUrl,
                ["ControlPlane:ApiKey"] = host.ApiKey,
                ["ControlPlane:HubUuid"] = hubUuid.ToString()
            })
            .Build();
        await using var services = new ServiceCollection().AddControlPlaneClient(configuration).BuildServiceProvider();
        var client = services.GetRequiredService<ControlPlaneClient>();
        var generationUuid = Guid.NewGuid();
        var startedAt = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(1));

        await client.PublishHubReady(generationUuid, startedAt, CancellationToken.None);
        var notification = await client.WatchHubReady(null, CancellationToken.None);
        var expired = await client.WatchHubReady(generationUuid, CancellationToken.None);

        Assert.Equal(new(hubUuid, generationUuid, startedAt), notification);
        // DateTimeOffset equality compares instants only, so the equality assertion above would
        // pass with a shifted offset; this separate check is what shows the +01:00 offset came
        // back unchanged.
        Assert.Equal(startedAt.Offset, notification!.StartedAt.Offset);
        Assert.Null(expired);
    }
}
