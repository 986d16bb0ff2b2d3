/*
 * Plain data holder for database-wide values: schema version, installation id, optional install
 * and last-upgrade times, and owner.
 */
using System;
 
namespace Cyverex.ServiceManager.Storage.Contracts {

    public class GlobalRecord {

        public int DbVersion { get; set; }

        public Guid InstallationId { get; set; }

        public DateTime? InstallationDateTime { get; set; }

        public DateTime? LastUpgradeDateTime { get; set; }

        public string Owner { get; set; }

    }

}
