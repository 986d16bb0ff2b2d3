/*
 * Settings for dynamic schemes: page size defaults to 100, and the keys to "user" and "authMode".
 */
namespace Cyverex.ServiceManager.UIScheme.Core;

public class UISchemeSettings
{
    public string RootEndpointName { get; set; }
    public int PageSize { get; set; } = 100;
    public string UserStorageKeyPrefix { get; set; } = "user";
    public string AuthModeKey { get; set; } = "authMode";
}
