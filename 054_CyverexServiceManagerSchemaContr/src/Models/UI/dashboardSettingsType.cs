/*
 * Declares the kinds of dashboard settings, with generic (0) as the default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.UI
{
    /// <ignore/>
    public enum dashboardSettingsType
    {
        generic = 0,
        layout = 1,
        widget = 2
    }
}
