using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
  /// <summary>
  /// Token reply of the Entra token endpoint; the times stay strings as received (ExpiresOn in
  /// seconds since the Unix epoch, ExpiresIn in seconds).
  /// </summary>
  public class AuthToken
  {
    [JsonProperty("expires_in")]
    public string ExpiresIn { get; set; }

    [JsonProperty("expires_on")]
    public string ExpiresOn { get; set; }

    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string Refresh_token { get; set; }

    [JsonProperty("id_token")]
    public string IdToken { get; set; }
  }
}
