/*
 * Builds the single built-in recovery root object and passes it, with the name recovery, to the
 * singleton base class; its id comes from WellKnownId.RecoveryRoot and its object type marks it as
 * a recovery root.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class ForestRootProvider : BaseSingletonProvider
    {
        private readonly ILog logger;
        public ForestRootProvider(ILog logger) : base("recovery", CreateInstance())
        {
            this.logger = logger;
        }

        /// <summary>
        /// Called once from the constructor's base call, so the instance exists before the
        /// constructor body runs.
        /// </summary>
        static Cyverex.ServiceManager.Schema.Contracts.Models.singletonEntity CreateInstance()
        {
            return new Cyverex.ServiceManager.Schema.Contracts.Models.Storage.recoveryRoot
            {
                id = WellKnownId.RecoveryRoot.ToString(),
                objectName = "recovery",
                builtIn = true,
                objectType = "cyverex.graph.recoveryRoot"
            };
        }
    }

}
