/*
 * Holds the control-plane settings; empty strings and a default Guid count as missing.
 */
namespace Evviren.ControlPlane.Client;

public sealed class ControlPlaneOptions
{
    public bool Enabled { get; set; }

    public string ApiBaseUrl { get; set; } = "";

    public string ApiKey { get; set; } = "";

    public Guid HubUuid { get; set; }

    public bool AllowInvalidServerCertificate { get; set; }
}
