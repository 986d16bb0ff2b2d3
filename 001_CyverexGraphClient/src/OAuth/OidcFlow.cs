/*
 * Names three sign-in flows: interactive, password and Windows integrated.
 */
namespace Cyverex.Graph.Client.OAuth
{
    public enum OidcFlow
    {
        Interactive,
        Password,
        WindowsIntegrated
    }
}
