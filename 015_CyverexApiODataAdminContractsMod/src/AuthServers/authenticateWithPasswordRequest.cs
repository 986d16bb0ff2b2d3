namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// An account to check by its user name and password.
    /// </summary>
    public class authenticateWithPasswordRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
