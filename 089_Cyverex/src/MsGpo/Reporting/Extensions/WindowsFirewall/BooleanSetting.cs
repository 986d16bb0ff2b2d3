/*
 * Holds a Windows Firewall policy setting whose value is a bool, serialized under the firewall
 * settings XML namespace.
 */
namespace MsGpo.Reporting.Extensions.WindowsFirewall {
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
    public class BooleanSetting : PolicySetting {
        
        private bool valueField;
        
        public bool Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
        
        /// <summary>
        /// XML serialization needs this parameterless constructor.
        /// </summary>
        public BooleanSetting() {
        }
        
        /// <summary>
        /// Hands regSetting to the PolicySetting constructor, then sets Value.
        /// </summary>
        public BooleanSetting(PolicySetting regSetting, bool value) : 
                base(regSetting) {
            this.Value = value;
        }
    }
}
