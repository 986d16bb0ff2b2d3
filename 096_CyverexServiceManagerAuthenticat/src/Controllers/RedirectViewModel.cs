/*
 * Model carrying the redirect target to the loading view.
 */
namespace Cyverex.ServiceManager.Authentication.Controllers;

public class RedirectViewModel
{
    public string RedirectUrl { get; set; }
}
