using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Authentication.Contracts.Constants;

namespace Cyverex.ServiceManager.Authentication.Models;

/// <summary>
/// Login form state: the schemes that may be used and the one chosen, if any.
/// </summary>
public class LoginViewModel : LoginInputModel
{
    public List<string> AllowedAuthenticationSchemes { get; set; } = new List<string>();

    public string AuthenticationScheme { get; set; }

    /// <summary>
    /// True when the chosen scheme is the local (username/password) one.
    /// </summary>
    public bool IsLocalLogin => string.Equals(AuthenticationScheme, AuthConstants.AuthenticaionSchemeNames.Local, StringComparison.OrdinalIgnoreCase);
}
