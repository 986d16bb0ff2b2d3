namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Classifies what kind of endpoint the request path ends on.
    /// </summary>
    public enum TargetType
    {
        /// <summary>
        /// For non-supported path options
        /// </summary>
        None,

        /// <summary>
        /// An Entity endpoint in the service (.../api/tickets)
        /// </summary>
        Entity,

        /// <summary>
        /// An Entity's related object endpoint in the service (.../api/tickets/xyz/Asset)
        /// </summary>
        Navigator,

        /// <summary>
        /// A singleton endpoint in the service (../api/service)
        /// </summary>
        Singleton,

        /// <summary>
        /// A (synthetic) navigator collection endpoint (../api/Tickets/xyz/$ref)
        /// </summary>
        Link,

        /// <summary>
        /// An action or function name the model does not resolve (../api/Tickets/xyz/close)
        /// </summary>
        Action,

        // The names some callers use for the targets above.
        Instance = Entity,
        Navigation = Navigator,
        Reference = Link
    }
}
