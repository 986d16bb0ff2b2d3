/*
 * Holds one audit subcategory setting for XML serialization in the Group Policy Auditing
 * namespace. The parameterless constructor leaves every property unset, while the four-argument
 * constructor rejects null strings and stores the subcategory GUID as text.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace MsGpo.Reporting.Extensions.Auditing
{
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Auditing")]
    public class AuditSetting : PolicySetting
    {
        public string PolicyTarget{ get; set; }
        public string SubcategoryName{ get; set; }
        public string SubcategoryGuid{ get; set; }
        public uint SettingValue{ get; set; }

        public AuditSetting() :base()
        {
        }

        public AuditSetting(string policyTarget, string subcategoryName, Guid subcategoryGuid, uint settingValue) :base()
        {
            InitializeAuditSetting(policyTarget, subcategoryName, subcategoryGuid, settingValue);
        }

        private void InitializeAuditSetting(string policyTarget, string subcategoryName, Guid subcategoryGuid, uint settingValue)
        {
            // Only the two strings are checked; the Guid is a value type and the uint can take any
            // value, including zero.
            if( policyTarget == null) throw new ArgumentNullException("policyTarget");
            if( subcategoryName == null) throw new ArgumentNullException("subcategoryNames");

            this.PolicyTarget=policyTarget;
            this.SubcategoryName=subcategoryName;
            // The "B" format writes the GUID as 32 hex digits with hyphens inside braces, such as
            // {00000000-0000-0000-0000-000000000000}.
            this.SubcategoryGuid=subcategoryGuid.ToString("B");
            this.SettingValue=settingValue;
        }
    }
}
