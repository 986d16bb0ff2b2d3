/*
 * Forest recovery restore target; it adds nothing to RestoreSystemJobTarget except its own type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class ForestRecoveryTarget : RestoreSystemJobTarget
    {
        #region " Constructors "

        public ForestRecoveryTarget()
        {

        }

        #endregion
    }
}
