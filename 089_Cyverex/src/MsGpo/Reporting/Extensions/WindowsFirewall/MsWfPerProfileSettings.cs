/*
 * Defines the data classes that XmlSerializer maps to and from Windows Firewall group policy XML
 * in the namespace given by each XmlType attribute. PerProfileSettings groups one profile's
 * settings, each held as a typed setting object rather than a bare value. UnsignedIntSetting and
 * StringSetting extend PolicySetting, add a single typed Value, and can be built either empty for
 * the serializer or from an existing PolicySetting plus a value. None of the members check or
 * transform their input; they only store and return it.
 */
namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
    public partial class PerProfileSettings
    {

        /// <summary>
        /// Each backing field stays null until its property is set, and during deserialization an
        /// element missing from the XML leaves its field null, so readers must expect null for any
        /// setting.
        /// </summary>
        private BooleanSetting allowLocalIPsecPolicyMergeField;

        private BooleanSetting allowLocalPolicyMergeField;

        private BooleanSetting defaultInboundActionField;

        private BooleanSetting defaultOutboundActionField;

        /// <summary>
        /// Kept as a single StringSetting, so any list of interfaces arrives as one string value
        /// and is not split here.
        /// </summary>
        private StringSetting disabledInterfacesField;

        private BooleanSetting disableNotificationsField;

        private BooleanSetting disableStealthModeField;

        private BooleanSetting disableUnicastResponsesToMulticastBroadcastField;

        private BooleanSetting doNotAllowExceptionsField;

        private BooleanSetting enableFirewallField;

        private StringSetting logFilePathField;

        /// <summary>
        /// Typed as UnsignedIntSetting, so the size can only be 0 through uint.MaxValue and a
        /// negative number cannot be held.
        /// </summary>
        private UnsignedIntSetting logFileSizeField;

        private BooleanSetting logDroppedPacketsField;

        private BooleanSetting logIgnoredRulesField;

        private BooleanSetting logSuccessfulConnectionsField;

        /// <remarks/>
        public BooleanSetting AllowLocalIPsecPolicyMerge
        {
            // Returns the stored reference as is, with no default object created on first access.
            get
            {
                return this.allowLocalIPsecPolicyMergeField;
            }
            set
            {
                // Assigning null clears the setting, and XmlSerializer then writes no element for
                // it.
                this.allowLocalIPsecPolicyMergeField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting AllowLocalPolicyMerge
        {
            get
            {
                return this.allowLocalPolicyMergeField;
            }
            set
            {
                this.allowLocalPolicyMergeField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DefaultInboundAction
        {
            get
            {
                return this.defaultInboundActionField;
            }
            set
            {
                this.defaultInboundActionField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DefaultOutboundAction
        {
            get
            {
                return this.defaultOutboundActionField;
            }
            set
            {
                this.defaultOutboundActionField = value;
            }
        }

        /// <remarks/>
        public StringSetting DisabledInterfaces
        {
            get
            {
                return this.disabledInterfacesField;
            }
            set
            {
                this.disabledInterfacesField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DisableNotifications
        {
            get
            {
                return this.disableNotificationsField;
            }
            set
            {
                this.disableNotificationsField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DisableStealthMode
        {
            get
            {
                return this.disableStealthModeField;
            }
            set
            {
                this.disableStealthModeField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DisableUnicastResponsesToMulticastBroadcast
        {
            get
            {
                return this.disableUnicastResponsesToMulticastBroadcastField;
            }
            set
            {
                this.disableUnicastResponsesToMulticastBroadcastField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting DoNotAllowExceptions
        {
            get
            {
                return this.doNotAllowExceptionsField;
            }
            set
            {
                this.doNotAllowExceptionsField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting EnableFirewall
        {
            get
            {
                return this.enableFirewallField;
            }
            set
            {
                this.enableFirewallField = value;
            }
        }

        /// <remarks/>
        public StringSetting LogFilePath
        {
            // Returns the same StringSetting instance that was stored, so changing its Value
            // through the result also changes this profile's setting.
            get
            {
                return this.logFilePathField;
            }
            set
            {
                this.logFilePathField = value;
            }
        }

        /// <remarks/>
        public UnsignedIntSetting LogFileSize
        {
            // With no XmlElement attribute, XmlSerializer uses the property name as the element
            // name, so renaming this property changes the XML it reads and writes.
            get
            {
                return this.logFileSizeField;
            }
            set
            {
                this.logFileSizeField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting LogDroppedPackets
        {
            get
            {
                return this.logDroppedPacketsField;
            }
            set
            {
                this.logDroppedPacketsField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting LogIgnoredRules
        {
            get
            {
                return this.logIgnoredRulesField;
            }
            set
            {
                this.logIgnoredRulesField = value;
            }
        }

        /// <remarks/>
        public BooleanSetting LogSuccessfulConnections
        {
            get
            {
                return this.logSuccessfulConnectionsField;
            }
            set
            {
                this.logSuccessfulConnectionsField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
    public partial class UnsignedIntSetting : PolicySetting
    {

        /// <summary>
        /// Defaults to 0 when the parameterless constructor is used and no Value element is read.
        /// </summary>
        private uint valueField;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object before
        /// filling in its properties.
        /// </summary>
        public UnsignedIntSetting()
        {
        }
        /// <summary>
        /// Passes regSetting to the PolicySetting base constructor first, then stores value, so the
        /// base part is set up before the value is assigned.
        /// </summary>
        public UnsignedIntSetting(PolicySetting regSetting, uint value)
        : base(regSetting)
        {
            this.valueField = value;
        }

        /// <remarks/>
        public uint Value
        {
            // Serialized as a child element named Value; a stored 0 is written like any other
            // number.
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
    public partial class StringSetting : PolicySetting
    {

        /// <summary>
        /// Null when built with the parameterless constructor and no Value element is read;
        /// XmlSerializer writes no element for a null string.
        /// </summary>
        private string valueField;

        public StringSetting()
        {
        }
        /// <summary>
        /// Stores value without checking it, so null or an empty string is kept exactly as passed.
        /// </summary>
        public StringSetting(PolicySetting regSetting, string value)
        : base(regSetting)
        {
            this.valueField = value;
        }

        /// <remarks/>
        public string Value
        {
            // Returns the stored string as is; strings are immutable, so callers cannot change it
            // through the result.
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

}
