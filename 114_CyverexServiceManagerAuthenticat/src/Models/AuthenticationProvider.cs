/*
 * Pairs an authentication scheme with a name, both plain settable strings.
 */
namespace Cyverex.ServiceManager.Authentication.Contracts.Models
{
    public class AuthenticationProvider
    {
        public string AuthenticationScheme { get; set; }
        public string Name { get; set; }
    }
}
