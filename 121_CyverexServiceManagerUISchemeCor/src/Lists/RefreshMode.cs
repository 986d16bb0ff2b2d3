namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

/**
 * Available refresh modes.
 */
public enum RefreshMode
{
    /**
     * No automation.
     */
    Off,

    /**
     * Automate refresh with polling request.
     */
    Polling,

    /**
     * Automate refresh with websockets.
     */
    Websockets
}
