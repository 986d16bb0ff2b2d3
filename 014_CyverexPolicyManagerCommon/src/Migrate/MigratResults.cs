using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Migrate
{
    /// <summary>
    /// Outcome of a rule migration, per rule and as a report.
    /// </summary>
    [DataContract]
    public class MigratResults
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string ErrorDetails { get; set; }

        [DataMember]
        public List<MigrationData> Items { get; set; }

        [DataMember]
        public string PathToReport { get; set; }

        [DataMember]
        public string ReportContent { get; set; }
    }
}
