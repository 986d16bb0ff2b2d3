using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Migrate
{
    /// <summary>
    /// What a migration of deprecated rules does: test or migrate, the name prefix, the report and the database backup.
    /// </summary>
    [DataContract]
    public class MigrateSettings
    {
        [DataMember]
        public MigrateModeEnum Mode { get; set; }

        [DataMember]
        public bool AddPrefix { get; set; }

        [DataMember]
        public string Prefix { get; set; }

        [DataMember]
        public bool SaveReport { get; set; }

        [DataMember]
        public string ReportPath { get; set; }

        [DataMember]
        public bool CreateDbBackup { get; set; }

        [DataMember]
        public List<Guid> ListToMigrate { get; set; }
    }
}
