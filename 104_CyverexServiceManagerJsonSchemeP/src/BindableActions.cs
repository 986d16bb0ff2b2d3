/*
 * Wraps the argument in a {…} placeholder via BindablePaths.Bind before building the action, e.g.
 * Redirect("url") gives "redirect.to={url}".
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class BindableActions
{
    public static string Redirect(string to)
    {
        return Actions.Redirect(BindablePaths.Bind(to));
    }

    public static string ShowProps(string objectPath)
    {
        return Actions.ShowProps(BindablePaths.Bind(objectPath));
    }
}
