/*
 * Registers the control-plane options bound from the "ControlPlane" section, plus a typed
 * HttpClient for ControlPlaneClient.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Evviren.ControlPlane.Client;

public static class DependencyInjection
{
    public static IServiceCollection AddControlPlaneClient(this IServiceCollection services, IConfiguration configuration)
    {
        // Since && binds tighter than ||, a disabled configuration always passes, and an enabled
        // one needs all three values. ValidateOnStart makes a failure stop host startup instead of
        // the first options read.
        services
            .AddOptions<ControlPlaneOptions>()
            .Bind(configuration.GetSection("ControlPlane"))
            .Validate(options => !options.Enabled
                                 || Uri.TryCreate(options.ApiBaseUrl, UriKind.Absolute, out _)
                                     && !string.IsNullOrWhiteSpace(options.ApiKey)
                                     && options.HubUuid != Guid.Empty,
                "Enabled Control Plane requires a valid ApiBaseUrl, ApiKey and HubUuid.")
            .ValidateOnStart();

        services.AddHttpClient<ControlPlaneClient>(client =>
            {
                // The watch endpoint is an HTTP long-poll, so the HttpClient must
                // not impose its default request timeout.
                client.Timeout = Timeout.InfiniteTimeSpan;
            })
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                // The factory reads the bound options when it builds the handler, and when
                // AllowInvalidServerCertificate is set, the handler accepts any server
                // certificate.
                var options = serviceProvider.GetRequiredService<IOptions<ControlPlaneOptions>>().Value;
                var handler = new HttpClientHandler();

                if (options.AllowInvalidServerCertificate)
                {
                    handler.ServerCertificateCustomValidationCallback =
                        HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                return handler;
            });

        return services;
    }
}
