namespace Cyverex.ServiceManager.Authentication.Models;

/// <summary>
/// Shown by the account error view.
/// </summary>
public class ErrorViewModel
{
    public string Message { get; set; }

    public string Description { get; set; }

    public string ReturnUrl { get; set; }
}
