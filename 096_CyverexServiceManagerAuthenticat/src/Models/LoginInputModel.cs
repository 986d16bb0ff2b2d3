using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Authentication.Models;

/// <summary>
/// Username/password form posted to the login routes.
/// </summary>
public class LoginInputModel
{
    [Required]
    public string Username { get; set; }

    [Required]
    public string Password { get; set; }

    public bool RememberLogin { get; set; }

    public string ReturnUrl { get; set; }
}
