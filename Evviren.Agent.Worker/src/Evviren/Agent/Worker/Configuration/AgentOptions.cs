namespace Evviren.Agent.Worker.Configuration;

/// <summary>
/// The Agent section: where the control service is and how the work loop paces itself.
/// </summary>
public sealed class AgentOptions
{
    public string ApiBaseUrl { get; set; } = "";

    public string ApiKey { get; set; } = "";

    public bool AllowInvalidServerCertificate { get; set; }

    /// <summary>
    /// The wait before leasing again when there is no work or a call failed.
    /// </summary>
    public TimeSpan IdleDelay { get; set; } = TimeSpan.FromSeconds(2);
}
