/*
 * Base target for controller jobs. It holds the managed host, the controller graph object, the job
 * settings, the backup set, and the run's result and errors. Backup and restore targets
 * reinterpret its slots.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class SystemJobTarget
    {
        public SystemJobTarget()
        {
            // Every target starts with empty executor parameters and its own new GUID as its
            // record id.
            ExecutorJobParams = new ruleParameters();
            RecordId = Guid.NewGuid().ToString();
        }

        #region " Properties "

        // internal only
        internal string RecordId { get; set; }

        /// <summary>
        /// The host's name when a host with a name is set; otherwise the job settings' name.
        /// </summary>
        internal virtual string TargetName => Host?.name ?? JobSettings.name;

        internal ruleParameters ExecutorJobParams { get; set; }

        internal managedHost Host { get; set; }

        internal GraphObject Controller { get; set; }

        internal dCJobSettings JobSettings { get; set; }

        internal executionResult ExecutionResult { get; set; }

        internal executionError[] ExecutionErrors { get; set; }

        internal backupSet Backup { get; set; }

        #endregion
    }
}
