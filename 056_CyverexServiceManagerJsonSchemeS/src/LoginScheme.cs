using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.UserControls;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Schemes;

public class LoginScheme
    : Scheme
{
    /// <summary>
    /// Each identifier below serves as both the Id and the Name of its control, so it is also the
    /// key posted in the request body.
    /// </summary>
    private const string UserNameId = @"username";

    private const string PasswordId = @"password";

    private const string KeepSignedInId = @"keepSignedIn";

    private const string SubmitId = @"submit";

    /// <summary>
    /// The password form posts the user name and password to the token endpoint; the single
    /// sign-on option signs in with Office 365.
    /// </summary>
    public LoginScheme(ISchemeRequestContext context)
        : base(context)
    {
        // Both URLs in this constructor append their path straight onto RootEndpoint with no
        // separator added, so the root must already end with a slash to form a valid address.
        PasswordFlow = new JsonForm
        {
            Items = new UIItem[]
            {
                new TextField
                {
                    // Only the user name field is marked required and has its own error text; the
                    // password field is just masked and has neither. The keep-signed-in box starts
                    // checked.
                    Id = UserNameId,
                    Name = UserNameId,
                    Label = Strings.Strings.UsernameLabel,
                    PlaceHolder = Strings.Strings.UsernamePlaceholder,
                    Required = true,
                    Autocomplete = Autocomplete.Username,
                    Errors = new ValidationErrors { Required = Strings.Strings.UserNameRequired }
                },
                new TextField
                {
                    Id = PasswordId,
                    Name = PasswordId,
                    Label = Strings.Strings.PasswordLabel,
                    PlaceHolder = Strings.Strings.PasswordPlaceholder,
                    IsConfidential = true,
                    Autocomplete = Autocomplete.CurrentPassword
                },
                new Checkbox
                {
                    Id = KeepSignedInId,
                    Name = KeepSignedInId,
                    Label = Strings.Strings.KeepMeSignedIn,
                    Value = true
                },
                new SubmitButton
                {
                    Id = SubmitId,
                    Name = SubmitId,
                    Text = Strings.Strings.Login
                }
            },
            Submit = new AjaxAction
            {
                Url = context.AppInfo.RootEndpoint + "connect/token",
                Method = HttpMethods.POST,
                BodyType = BodyTypes.FormUrlencoded
            }
        };

        // The single sign-on logo is loaded from the themes folder under the same root endpoint as
        // the token request.
        SSO = new Office365Login
        {
            Title = Strings.Strings.SignInOffice365,
            Image = context.AppInfo.RootEndpoint + "themes/logos/ms.png"
        };
    }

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
