/*
 * Restore run target that adds a recovery method and typed views over the base slots:
 * SavedController over Controller and RestoreSettings over JobSettings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class RestoreSystemJobTarget : SystemJobTarget
    {
        #region " Constructors "

        public RestoreSystemJobTarget()
        {

        }

        #endregion

        #region " Properties "

        internal controllerRecoveryMethod Method { get; set; }

        /// <summary>
        /// Text before the first dot of the settings name: "dc01.corp.local" gives "dc01", a name
        /// without a dot is returned whole, and a null name gives null.
        /// </summary>
        internal string ControllerNetbiosName => RestoreSettings.name?.Split(".").FirstOrDefault();

        /// <summary>
        /// Uses the target host name from forestRecoveryDCSettings when the settings are of that
        /// type and the name is set; otherwise uses the base name.
        /// </summary>
        internal override string TargetName => (RestoreSettings as forestRecoveryDCSettings)?.targetHostName ?? base.TargetName;

        internal persistentDomainController SavedController
        {
            get { return Controller as persistentDomainController; }
            set { Controller = value; }
        }

        internal restoreDCSettings RestoreSettings
        {
            get { return JobSettings as restoreDCSettings; }
            set { JobSettings = value; }
        }

        #endregion
    }
}
