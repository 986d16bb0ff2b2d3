using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// An admin unit of the web portal: its settings values, custom settings and who made or changed it.
    /// </summary>
    [DataContract]
    public class AdminUnitWebQuery
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public AdminUnitWebQuery Copy()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        public Guid AdminUnitId { get; set; }

        [DataMember]
        public Guid? ParentAdminUnitId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public List<ExtSetVal> SettingsVals { get; set; }

        [DataMember]
        public List<ExtSetVal> CustomSettingsVals { get; set; }

        [DataMember]
        public List<PoShSetting> CustomSettingsDef { get; set; }

        [DataMember]
        public CreatorInfo CreatorInfo { get; set; }

        [DataMember]
        public CreatorInfo ModifyInfo { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public DateTime WhenCreated { get; set; }

        [DataMember]
        public DateTime WhenUpdated { get; set; }
    }
}
