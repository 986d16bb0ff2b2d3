namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// A newly acquired token and whether it came from a stored refresh token (then its renewal is saved).
    /// </summary>
    public class AuthTokenInfo
    {
        public AuthToken Token { get; set; }

        public bool IsTokenCredential { get; set; }
    }
}
