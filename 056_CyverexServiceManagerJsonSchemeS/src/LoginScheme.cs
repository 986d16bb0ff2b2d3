using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Serialization;
using Cyverex.ServiceManager.JsonScheme.UserControls;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Schemes;

/// <summary>
/// Sign-in screen settings: a password form and a single sign-on option.
/// </summary>
public class LoginScheme
    : Scheme
{
    /// <summary>
    /// Field identifiers the password form uses for its inputs and submit button.
    /// </summary>
    private const string UserNameId = @"username";

    private const string PasswordId = @"password";

    private const string KeepSignedInId = @"keepSignedIn";

    private const string SubmitId = @"submit";

    public string Title
    { get; set; }

    public string? Background
    { get; set; }

    public string? CopyrightText
    { get; set; }

    public JsonForm PasswordFlow
    { get; set; }

    public Office365Login SSO
    { get; set; }
}
