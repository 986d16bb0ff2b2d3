/*
 * Backup run target that adds typed views over the base target's general slots: LiveController
 * over Controller, BackupSettings over JobSettings, plus a list of file storages.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class BackupSystemJobTarget : SystemJobTarget
    {
        #region " Constructors "

        public BackupSystemJobTarget()
        {

        }

        #endregion

        #region " Properties "

        internal domainController LiveController
        {
            // Null when Controller holds a graph object that is not a domainController.
            get { return Controller as domainController; }
            set { Controller = value; }
        }

        internal IEnumerable<fileStorage> Storages { get; set; }

        internal backupDCSettings BackupSettings
        {
            get { return JobSettings as backupDCSettings; }
            set { JobSettings = value; }
        }

        #endregion
    }
}
