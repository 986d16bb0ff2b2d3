namespace Cyverex.WebAdminConfig
{
    /// <summary>
    /// The values of the mode attribute of system.web/authentication that the tool writes and checks, with the numbers
    /// IIS's configuration schema gives them (as ASP.NET's AuthenticationMode).
    /// </summary>
    public enum FormsAuthPassiveRedirectMode
    {
        None = 0,
        Forms = 3
    }
}
