using System.Threading.Tasks;

namespace Cyverex.Plugins.Telemetry.Contracts;

public interface ITelemetryPluginServices
{
    /// <summary>
    /// Requests the authentication token using the specified source.
    /// </summary>
    /// <param name="source">The source of the token.</param>
    Task<string> GetGraphAuthTokenAsync(string source);

    /// <summary>
    /// Returns the service endpoint for a source; synchronous, unlike the token request.
    /// </summary>
    string GetGraphEndpoint(string source);
}
