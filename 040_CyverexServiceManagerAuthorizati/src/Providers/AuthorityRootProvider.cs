namespace Cyverex.ServiceManager.Authorization.Providers
{
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
    using log4net;

    /// <summary>
    /// Authority root provider
    /// </summary>
    public class AuthorityRootProvider : BaseSingletonProvider
    {
        private readonly ILog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorityRootProvider" /> class.
        /// </summary>
        /// <param name="logger">The log</param>
        public AuthorityRootProvider(ILog logger) :
            base("authority", CreateInstance())
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates the default instance of this root object
        /// </summary>
        /// <returns>Default instance instance</returns>
        private static authorityRoot CreateInstance() => new authorityRoot
        {
            id = WellKnownId.AuthorityRoot.ToString(),
            objectName = "authority",
            builtIn = true,
            objectType = "cyverex.graph.authorityRoot",
        };
    }
}
