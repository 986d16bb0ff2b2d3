using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using log4net;
using MsGpo.Reporting.Extensions.Registry;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
    /// <summary>
    /// This class represents the merged and processed windows firewall settings (at the scope of the computer GPO).
    /// The iteration order when walking the registry values list determines the order of the derived firewall ruleset.
    /// </summary>
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WindowsFirewall")]
    public class WindowsFirewallSettings : GPOExtension
    {
        // The root registry key where local GP references firewall settings:
        // HKLM:\Software\Policies\Microsoft\WindowsFirewall
        public const string firewallRoot = @"Software\Policies\Microsoft\WindowsFirewall";

        // Constants defining registry global setting keys and values
        private const string globalSettingsKey = @"Software\Policies\Microsoft\WindowsFirewall";

        private const string disableStatefulFTP = "DisableStatefulFTP";
        private const string disableStatefulPPTP = "DisableStatefulPPTP";
        private const string ipsecExempt = "IPSecExempt";
        private const string ipsecThroughNAT = "IPSecThroughNAT"; // Enum: 0 None, 1 Server only (default), 2 Client and server
        private const string policyVersion = "PolicyVersion";
        private const string presharedKeyEncoding = "PresharedKeyEncoding"; // Enum: 0 Default encoding, 1 Unicode
        private const string saIdlTime = "SAIdlTime";
        private const string strongCRLCheck = "StrongCRLCheck"; // Enum: 0 No, 1 Exempt CRL from PSEC rules (only if no encryption), 2 Yes

        // Constants defining registry profile setting keys and values
        private const string domainProfileKey = @"Software\Policies\Microsoft\WindowsFirewall\DomainProfile";
        private const string publicProfileKey = @"Software\Policies\Microsoft\WindowsFirewall\PublicProfile";
        private const string privateProfileKey = @"Software\Policies\Microsoft\WindowsFirewall\PrivateProfile";

        private const string loggingSubkey = @"\Logging";

        private const string allowLocalIPsecPolicyMerge = "AllowLocalIPsecPolicyMerge";
        private const string allowLocalPolicyMerge = "AllowLocalPolicyMerge";
        private const string defaultInboundAction = "DefaultInboundAction"; // Enum: 0 Allow (default), 1 Block
        private const string defaultOutboundAction = "DefaultOutboundAction"; // Enum: 0 Allow (default), 1 Block
        private const string disabledInterfaces = "DisabledInterfaces";
        private const string disableNotifications = "DisableNotifications";
        private const string disableStealthMode = "DisableStealthMode";
        private const string disableUnicastResponsesToMulticastBroadcast = "DisableUnicastResponsesToMulticastBroadcast";
        private const string doNotAllowExceptions = "DoNotAllowExceptions";
        private const string enableFirewall = "EnableFirewall";

        private const string logFilePath = "LogFilePath";
        private const string logFileSize = "LogFileSize";
        private const string logDroppedPackets = "LogDroppedPackets";
        private const string logIgnoredRules = "LogIgnoredRules";
        private const string logSuccessfulConnections = "LogSuccessfulConnections";

        // Constants defining the registry firewall rule keys for Inboud & Outbound traffic and the firewall rule paremeters
        private const string firewallRulesKey = @"Software\Policies\Microsoft\WindowsFirewall\FirewallRules";

        private const string connectionSecurityRulesKey = @"Software\Policies\Microsoft\WindowsFirewall\ConSecRules";

        // The following strings are the keywords used in the firewall rule definitions
        private const string action = "Action";
        private const string name = "Name";
        private const string dir = "Dir";
        private const string app = "App";
        private const string svc = "Svc";
        private const string iF = "IF"; // "if" is a reserved C# word; the original naming here from Microsoft used "IF" rather than "if".
        private const string iFType = "IFType";
        private const string profile = "Profile";
        private const string la4 = "LA4";
        private const string la6 = "LA6";
        private const string ra4 = "RA4";
        private const string ra6 = "RA6";
        private const string lPort = "LPort";
        private const string rPort = "RPort";
        private const string lPort2_10 = "LPort2_10";
        private const string rPort2_10 = "RPort2_10";
        private const string protocol = "Protocol";
        private const string icmp4 = "ICMP4";
        private const string icmp6 = "ICMP6";
        private const string desc = "Desc";
        private const string active = "Active";
        private const string lsm = "LSM";
        private const string edge = "Edge";
        private const string embedCtxt = "EmbedCtxt";
        private const string platform = "Platform";
        private const string rmAuth = "RMAuth";
        private const string ruAuth = "RUAuth";
        private const string security = "Security";

        // Constants defining the registry connection security rule keys and rule paremeters
        private const string ep1_4 = "EP1_4";
        private const string ep1_6 = "EP1_6";
        private const string ep2_4 = "EP2_4";
        private const string ep2_6 = "EP2_6";
        private const string ep1Port = "EP1Port";
        private const string ep2Port = "EP2Port";
        private const string auth1Set = "Auth1Set";
        private const string auth2Set = "Auth2Set";
        private const string crypto2Set = "Crypto2Set";
        private const string rTunnel4 = "RTunnel4";
        private const string rTunnel6 = "RTunnel6";
        private const string lTunnel4 = "LTunnel4";
        private const string lTunnel6 = "LTunnel6";

        // Constants defining the special registry set GUIDs
        public const string phase1AuthenticationSetGUID = "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE3}";
        public const string phase2AuthenticationSetGUID = "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE4}";

        // Constants defining the registry connection security Phase 1/2 Authentication Set keys and parameters
        private const string phase1AuthenticationSetsKey = @"Software\Policies\Microsoft\WindowsFirewall\Phase1AuthenticationSets";
        private const string phase2AuthenticationSetsKey = @"Software\Policies\Microsoft\WindowsFirewall\Phase2AuthenticationSets";

        // The following strings are the keywords used in the connection security authentication set suite definitions
        private const string version = "Version";
        private const string description = "Description";
        private const string skipVersion = "SkipVersion";
        private const string method = "Method";
        private const string caName = "CAName";
        private const string shKey = "SHKey";
        private const string certAccountMapping = "CertAccountMapping";
        private const string excludeCAName = "ExcludeCAName";
        private const string healthCert = "HealthCert";

        // Suite subkeys are numbered with four digits, so no more than 9999 suites are expected per set.
        private const int maxSuites = 10000; // Sanity check only, set higher than expected # of suites.

        // Constants defining the registry connection security Phase1 Cryptographic Set keys and parameters
        public const string phase1CryptographicSetGUID = "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE1}";
        private const string phase1CryptographicSetKey = @"Software\Policies\Microsoft\WindowsFirewall\Phase1CryptoSet";

        // The following strings are the keywords used in the connection security Phase1 cryptographic set suite definitions
        private const string doNotSkipDH = "DoNotSkipDH";
        private const string timeoutMinutes = "TimeoutMinutes";
        private const string timeoutSessions = "TimeoutSessions";
        private const string keyExchange = "KeyExchange";
        private const string encryption = "Encryption";
        private const string hash = "Hash";

        // Constants defining the registry connection security Phase 2 Authentication Set keys and parameters
        public const string phase2CryptographicSetGUID = "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE2}";
        private const string phase2CryptographicSetsKey = @"Software\Policies\Microsoft\WindowsFirewall\Phase2CryptoSets";

        // The following strings are the keywords used in the connection security Phase2 cryptographic set suite definitions
        private const string pfs = "PFS";
        private const string ahHash = "AHHash";
        private const string espHash = "ESPHash";
        private const string timeoutKBytes = "TimeoutKBytes";

        /// <summary>
        /// The global firewall settings as designated in the Windows firewall registry keys > Software > Polices > Microsoft > WindowsFirewall, if set at the GPO scope.
        /// </summary>
        public GlobalSettings GlobalSettings { get; set; }

        /// <summary>
        /// The firewall settings for the Domain Profile path ... Software > Polices > Microsoft > WindowsFirewall > DomainProfile, if set at the GPO scope.
        /// </summary>
        public PerProfileSettings DomainProfile { get; set; }

        /// <summary>
        /// The firewall settings for the Public Profile path ... Software > Polices > Microsoft > WindowsFirewall > PublicProfile, if set at the GPO scope.
        /// </summary>
        public PerProfileSettings PublicProfile { get; set; }

        /// <summary>
        /// The firewall settings for the Private Profile path ... Software > Polices > Microsoft > WindowsFirewall > PrivateProfile, if set at the GPO scope.
        /// </summary>
        public PerProfileSettings PrivateProfile { get; set; }

        /// <summary>
        /// 0 or more inbound firewall rules. The sequence of the rules in this array represents their application preference.
        /// </summary>
        [XmlElement("InboundFirewallRules")]
        public Collection<FirewallRule> InboundFirewallRules { get; set; }

        /// <summary>
        /// 0 or more outbound firewall rules. The sequence of the rules in this array represents their application preference.
        /// </summary>
        [XmlElement("OutboundFirewallRules")]
        public Collection<FirewallRule> OutboundFirewallRules { get; set; }

        /// <summary>
        /// The Connection Security Rules allow network administrators to set up secure communications between two hosts.
        /// </summary>
        [XmlElement("ConnectionSecurityRules")]
        public Collection<ConnectionSecurityRule> ConnectionSecurityRules { get; set; }

        /// <summary>
        /// Each Authentication Set defines categories of suites containing one or more methods by which the device attempts to verify device or user identity. The default suite defines allowed authentication methods for phase 1. If set, this suite defines applicable phase 1 Connection Security rules.
        /// </summary>
        public ConnectionSecurityAuthenticationSet DefaultPhase1AuthenticationSet { get; set; }

        /// <summary>
        /// Each Authentication Set defines categories of suites containing one or more methods by which the device attempts to verify device or user identity. The collection defines allowed authentication methods for phase 1.
        /// </summary>
        [XmlElement("Phase1AuthenticationSets")]
        public Collection<ConnectionSecurityAuthenticationSet> Phase1AuthenticationSets { get; set; }

        /// <summary>
        /// Crypto sets define categories of suites, containing one or more cryptographic algorithms used for keying. The default suite defines allowable cryptographic algorithms used for phase 1. If set, this suite defines applicable phase 1 Connection Security rules.
        /// </summary>
        public ConnectionSecurityPhase1CryptographicSet DefaultPhase1CryptoSet { get; set; }

        /// <summary>
        /// Each Authentication Set defines categories of suites containing one or more methods by which the device attempts to verify device or user identity. The default suite defines allowed authentication methods for phase 2. If set, this suite defines applicable phase 2 Connection Security rules.
        /// </summary>
        public ConnectionSecurityAuthenticationSet DefaultPhase2AuthenticationSet { get; set; }

        /// <summary>
        /// Each Authentication Set defines categories of suites containing one or more methods by which the device attempts to verify device or user identity. The collection defines allowed authentication methods for phase 2.
        /// </summary>
        [XmlElement("Phase2AuthenticationSets")]
        public Collection<ConnectionSecurityAuthenticationSet> Phase2AuthenticationSets { get; set; }

        /// <summary>
        /// Crypto sets define categories of suites, containing one or more cryptographic algorithms used for keying. The default suite defines allowable cryptographic algorithms used for phase 2. If set, this suite defines applicable phase 2 Connection Security rules.
        /// </summary>
        public ConnectionSecurityPhase2CryptographicSet DefaultPhase2CryptoSet { get; set; }

        /// <summary>
        /// Crypto sets define categories of suites, containing one or more cryptographic algorithms used for keying. The collection defines allowable cryptographic algorithms used for phase 2.
        /// </summary>
        [XmlElement("Phase2CryptoSets")]
        public Collection<ConnectionSecurityPhase2CryptographicSet> Phase2CryptoSets { get; set; }

        /// <summary>
        /// Logger instance
        /// </summary>
        private ILog Logger { get; set; }


        /// <summary>
        /// Initialize a WindowsFirewallSettings instance from the registry.pol file found in the sysvol path supplied by the GPO context.
        /// </summary>
        /// <param name="context">The GPO context; its GetSysvolPath() gives the machine-level folder holding the registry.pol file.</param>
        /// <param name="logger">The log4net logger.</param>
        public override void Initialize(object context, ILog logger)
        {
            // The context is bound at run time, so a context without GetSysvolPath fails here with
            // a runtime binder exception.
            string sysvolPath = ((dynamic)context).GetSysvolPath();

            InitializeFromRegistryPol($"{sysvolPath}\\registry.pol", logger);
        }


        /// <summary>
        /// Initialize the WindowsFirewallSettings instance from "machine" registry settings defined in a registry.pol file located in the GPO.
        /// </summary>
        /// <param name="registryPolPath">Path to the registry.pol file with Windows Firewall settings. </param>
        /// <param name="logger">The log4net logger.</param>
        public void InitializeFromRegistryPol(string registryPolPath, ILog logger)
        {
            Logger = logger;

            // Create a parser for the registry settings in the GPO
            RegistryValues gpoRegistry = new RegistryValues(registryPolPath);

            // Find the Firewall Settings
            ArrayList resultsRegFirewallSettings = FindRequiredRegValues(gpoRegistry.GetValue(), out ArrayList regFirewallValuesToDelete);

            // A null result means the file held no firewall entries, and every property is left as
            // it was.
            if (resultsRegFirewallSettings != null)
            {
                InitializeFromRegistrySettings(resultsRegFirewallSettings);
            }
        }


        /// <summary>
        /// Initialize the WindowsFirewallSettings instance from a list of registry setting instances defining firewall settings.
        /// </summary>
        /// <param name="regFirewallSettings">List of registry setting instances (RegistrySetting class) defining Windows Firewall settings.</param>
        public void InitializeFromRegistrySettings(ArrayList regFirewallSettings)
        {
            // Create a registry value helper object
            RegUtility regUtility = new RegUtility(regFirewallSettings);

            // Identify the global firewall settings
            GlobalSettings = PopulateGlobalSettings(regUtility, globalSettingsKey);

            // Identify the firewall profile settings ...
            DomainProfile = PopulateProfileSettings(regUtility, domainProfileKey);

            PublicProfile = PopulateProfileSettings(regUtility, publicProfileKey);

            PrivateProfile = PopulateProfileSettings(regUtility, privateProfileKey);

            // Identify any firewall rules ...
            PopulateFirewallRules(regUtility);

            // Identify any connection security rules ...
            PopulateConnectionSecurityRules(regUtility);

            // Identify any Phase1 authentication set settings ...
            Phase1AuthenticationSets = (Collection<ConnectionSecurityAuthenticationSet>)PopulateSets(
                regUtility, phase1AuthenticationSetsKey, out object defaultSet,
                phase1AuthenticationSetGUID,
                new DelegateSetBuilder(this.PopulateConnectionSecurityAuthenticationSet),
                new Collection<ConnectionSecurityAuthenticationSet>());
            // The out variable is reused for each set kind, and each call reassigns it before it
            // is read.
            DefaultPhase1AuthenticationSet = (ConnectionSecurityAuthenticationSet)defaultSet;

            // Identify any Phase2 authentication set settings ...
            Phase2AuthenticationSets = (Collection<ConnectionSecurityAuthenticationSet>)PopulateSets(
                regUtility, phase2AuthenticationSetsKey, out defaultSet,
                phase2AuthenticationSetGUID,
                new DelegateSetBuilder(this.PopulateConnectionSecurityAuthenticationSet),
                new Collection<ConnectionSecurityAuthenticationSet>());
            DefaultPhase2AuthenticationSet = (ConnectionSecurityAuthenticationSet)defaultSet;

            // Identify any Phase1 crypto set settings ...
            PopulateSets(
                regUtility, phase1CryptographicSetKey, out defaultSet,
                phase1CryptographicSetGUID,
                new DelegateSetBuilder(this.PopulateConnectionSecurityPhase1CryptographicSet),
                new Collection<ConnectionSecurityPhase1CryptographicSet>());
            DefaultPhase1CryptoSet = (ConnectionSecurityPhase1CryptographicSet)defaultSet;

            // Identify any Phase2 crypto set settings ...
            Phase2CryptoSets = (Collection<ConnectionSecurityPhase2CryptographicSet>)PopulateSets(
                regUtility, phase2CryptographicSetsKey, out defaultSet,
                phase2CryptographicSetGUID,
                new DelegateSetBuilder(this.PopulateConnectionSecurityPhase2CryptographicSet),
                new Collection<ConnectionSecurityPhase2CryptographicSet>());
            DefaultPhase2CryptoSet = (ConnectionSecurityPhase2CryptographicSet)defaultSet;
        }


        /// <summary>
        /// Determines if a string equals (ignoring case) one of the strings in a list.
        /// </summary>
        /// <param name="keyList"></param>
        /// <param name="possibleKey"></param>
        /// <returns></returns>
        private static bool IsKeyOfList(IList keyList, string possibleKey)
        {
            foreach (string key in keyList)
            {
                // The comparison is ordinal and ignores case, so registry paths match regardless
                // of how their letters are cased.
                if (string.Compare(possibleKey, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Determines if a registry key path is a subkey of a string in a list.
        /// </summary>
        /// <param name="keyList"></param>
        /// <param name="possibleSubkey">The registry key path to test.</param>
        /// <returns>True if possibleSubkey is a subkey of one of the keys in the list.</returns>
        private static bool IsSubkeyOfList(IList keyList, string possibleSubkey)
        {
            foreach (string key in keyList)
            {
                if (RegUtility.IsSubKey(possibleSubkey, key))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// This method goes through a list of registry values searching for 'required' values, i.e., values the firewall engine requires in order to process firewall settings specified in a GPO.
        /// The method also populates a list of unneeded or superseded values.
        /// </summary>
        /// <param name="allRegValues">List of instance of the windows registry setting class.</param>
        /// <param name="regFirewallValuesToDelete">Out param specifying associated registry values that get deleted when a machine GPO is re-applied.</param>
        /// <returns>List of instanes of the registry setting class - associated with firewall settings.</returns>
        /// <remarks>
        /// Note on "unbounded" behavior - when a GPO is updated in a way that kills a previous key or value, group policy writes a [key;value;DELETE;] line into the registry.pol; however it doesn't do this when a key is deleted ... it makes you figure that one out.
        /// </remarks>
        internal static ArrayList FindRequiredRegValues(ArrayList allRegValues, out ArrayList regFirewallValuesToDelete)
        {
            ArrayList retVal = new ArrayList();
            regFirewallValuesToDelete = new ArrayList();

            // Even with a null input the out list has already been assigned, so callers always
            // receive a non-null deletion list.
            if (allRegValues == null)
            {
                return null;
            }

            Collection<string> keysToFind = new Collection<string>
            {
                firewallRoot,

                domainProfileKey,
                domainProfileKey + loggingSubkey,

                publicProfileKey,
                publicProfileKey + loggingSubkey,

                privateProfileKey,
                privateProfileKey + loggingSubkey,

                firewallRulesKey,
                connectionSecurityRulesKey
            };

            Collection<string> setKeysToFind = new Collection<string>
            {
                phase1AuthenticationSetsKey,
                phase2AuthenticationSetsKey,
                phase1CryptographicSetKey,
                phase2CryptographicSetsKey
            };

            Collection<string> domainProfileValues = new Collection<string>
            {
                disableNotifications,
                disableUnicastResponsesToMulticastBroadcast,
                doNotAllowExceptions,
                enableFirewall
            };

            Collection<string> domainLoggingValues = new Collection<string>
            {
                logDroppedPackets,
                logFilePath,
                logFileSize,
                logSuccessfulConnections
            };

            foreach (RegistrySetting regValue in allRegValues)
            {
                // Exact matches cover the root, the profile keys, their Logging subkeys and the
                // rule keys. The auth and crypto set keys are matched including their subkeys,
                // because the sets and suites live beneath them.
                if (IsKeyOfList(keysToFind, regValue.KeyPath) || IsSubkeyOfList(setKeysToFind, regValue.KeyPath)) // Check the registry setting to see if it's at the firewall root path
                {
                    retVal.Add(regValue);

                    // Only entries that are registry values can be scheduled for deletion.
                    if (regValue.Item is RegistryValue)
                    {
                        var regValueValue = (RegistryValue)regValue.Item;

                        // Selected domain profile and domain logging values are not scheduled for deletion.
                        if (string.Compare(regValue.KeyPath, domainProfileKey, StringComparison.OrdinalIgnoreCase) == 0
                            && IsKeyOfList(domainProfileValues, regValueValue.Name))
                        {
                            // Domain profile values that appear in the four-item list are kept in
                            // the result but are not added to the deletion list.
                            continue;
                        }
                        else if (string.Compare(regValue.KeyPath, domainProfileKey + loggingSubkey, StringComparison.OrdinalIgnoreCase) == 0
                            && IsKeyOfList(domainLoggingValues, regValueValue.Name))
                        {
                            continue;
                        }

                        // Since we're keeping this one, add it to list of registry settings scheduled for deletion when we re-apply the GPO.
                        regFirewallValuesToDelete.Add(regValue);
                    }
                }
            }

            // When no firewall entries are found the result is null, not empty, and the caller
            // then skips initialisation, leaving every property null.
            if (retVal.Count == 0)
            {
                return null;
            }

            return retVal;
        }



        private BooleanSetting GetBooleanSetting(RegUtility regUtility, string key, string value)
        {
            RegistrySetting reg = regUtility.GetKey(key, value);

            // A missing key or an entry that is not a value gives null, so an absent setting can
            // be told apart from false.
            if (reg?.Item is RegistryValue regVal)
            { 
                // Any non-zero number is read as true, so 1 and 2 both give true.
                return new BooleanSetting(reg, regVal.GetNumber() != 0);
            }

            return null;
        }

        private StringSetting GetStringSetting(RegUtility regUtility, string key, string value)
        {
            RegistrySetting reg = regUtility.GetKey(key, value);

            if (reg?.Item is RegistryValue regVal)
            {
                return new StringSetting(reg, regVal.GetString());
            }

            return null;
        }

        private UnsignedIntSetting GetUnsignedIntSetting(RegUtility regUtility, string key, string value)
        {
            RegistrySetting reg = regUtility.GetKey(key, value);

            if (reg?.Item is RegistryValue regVal)
            {
                return new UnsignedIntSetting(reg, regVal.GetNumber());
            }

            return null;
        }


        private GlobalSettings PopulateGlobalSettings(RegUtility regUtility, string globalSettingsKey)
        {
            Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Getting Windows Firewall global settings ...");

            GlobalSettings firewallGlobals = new GlobalSettings
            {
                DisableStatefulFTP = GetBooleanSetting(regUtility, globalSettingsKey, disableStatefulFTP),
                DisableStatefulPPTP = GetBooleanSetting(regUtility, globalSettingsKey, disableStatefulPPTP),
                IPSecExempt = GetUnsignedIntSetting(regUtility, globalSettingsKey, ipsecExempt),
                IPSecThroughNAT = GetUnsignedIntSetting(regUtility, globalSettingsKey, ipsecThroughNAT),
                PolicyVersion = GetUnsignedIntSetting(regUtility, globalSettingsKey, policyVersion)
            };

            // A missing PolicyVersion is only logged, and the remaining global settings are still
            // read.
            if (firewallGlobals.PolicyVersion == null)
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field Windows Firewall setting GlobalSettings.PolicyVersion ...");
            }

            firewallGlobals.PresharedKeyEncoding = GetUnsignedIntSetting(regUtility, globalSettingsKey, presharedKeyEncoding);
            firewallGlobals.SAIdlTime = GetUnsignedIntSetting(regUtility, globalSettingsKey, saIdlTime);
            firewallGlobals.StrongCRLCheck = GetUnsignedIntSetting(regUtility, globalSettingsKey, strongCRLCheck);

            return firewallGlobals;
        }


        private PerProfileSettings PopulateProfileSettings(RegUtility regUtility, string profileKey)
        {
            Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Searching for profile at {profileKey}");

            int index = 0;
            bool foundProp = false;
            RegistrySetting regSetting = regUtility.GetKey(index);

            while (regSetting != null)
            {
                // A profile counts as present if any non-empty setting lies at its key or below
                // it, including its Logging subkey. Without one, the whole profile is null rather
                // than an object full of nulls.
                if (RegUtility.IsSubKey(regSetting.KeyPath, profileKey)
                    && regSetting.Item != null)
                {
                    foundProp = true;
                    break;
                }

                regSetting = regUtility.GetKey(++index);
            }

            if (!foundProp)
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Profile not found ...");
                return null;
            }

            Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Profile found ...");


            PerProfileSettings profile = new PerProfileSettings
            {
                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                AllowLocalIPsecPolicyMerge = GetBooleanSetting(regUtility, profileKey, allowLocalIPsecPolicyMerge),

                AllowLocalPolicyMerge = GetBooleanSetting(regUtility, profileKey, allowLocalPolicyMerge),

                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                DefaultInboundAction = GetBooleanSetting(regUtility, profileKey, defaultInboundAction),

                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                DefaultOutboundAction = GetBooleanSetting(regUtility, profileKey, defaultOutboundAction),

                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                DisabledInterfaces = GetStringSetting(regUtility, profileKey, disabledInterfaces),

                DisableNotifications = GetBooleanSetting(regUtility, profileKey, disableNotifications),

                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                DisableStealthMode = GetBooleanSetting(regUtility, profileKey, disableStealthMode),

                // This is a policy setting for which there are no local Group Policy Editor management equivalent
                DisableUnicastResponsesToMulticastBroadcast = GetBooleanSetting(regUtility, profileKey, disableUnicastResponsesToMulticastBroadcast),

                DoNotAllowExceptions = GetBooleanSetting(regUtility, profileKey, doNotAllowExceptions),

                EnableFirewall = GetBooleanSetting(regUtility, profileKey, enableFirewall)
            };


            // The logging values are read from the profile's Logging subkey, for example
            // "...\DomainProfile\Logging".
            string logKey = profileKey + loggingSubkey;

            profile.LogFilePath = GetStringSetting(regUtility, logKey, logFilePath);
            profile.LogFileSize = GetUnsignedIntSetting(regUtility, logKey, logFileSize);
            profile.LogDroppedPackets = GetBooleanSetting(regUtility, logKey, logDroppedPackets);

            // Below setting defies documentation & management
            // bug report: https://social.technet.microsoft.com/Forums/windowsserver/en-US/4b444df0-6b98-4332-b6ed-e619737f88d4/windows-10-firewall-logging-log-dropped-connections-and-log-ignored-rules-both-write-into-the
            // https://support.microsoft.com/en-ie/help/2646817/event-log-service-may-stop-responding-when-windows-firewall-logs
            profile.LogIgnoredRules = GetBooleanSetting(regUtility, logKey, logIgnoredRules);

            profile.LogSuccessfulConnections = GetBooleanSetting(regUtility, logKey, logSuccessfulConnections);

            return profile;
        }


        private void PopulateFirewallRules(RegUtility regUtility)
        {
            // For rule definition documentation @ https://msdn.microsoft.com/en-us/library/hh831524(v=vs.85).aspx

            Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Getting Windows Firewall firewall rules ...");

            // A null helper means there is no FirewallRules key, and the rule collections stay
            // null.
            RegUtility ruleUtility = regUtility.Values(firewallRulesKey);

            if (ruleUtility == null)
            {
                return;
            }

            int index = 0;
            RegistrySetting regRule = ruleUtility.GetKey(index);
            Collection<FirewallRule> inboundRulesCollection = new Collection<FirewallRule>();
            Collection<FirewallRule> outboundRulesCollection = new Collection<FirewallRule>();

            while (regRule != null)
            {
                // Only registry values are parsed as rules; other entries under the key are
                // skipped.
                if (regRule.Item is RegistryValue keyValue)
                {
                    FirewallRule rule = PopulateFirewallRule(regRule, keyValue.GetString());

                    if (rule != null)
                    {
                        // InboundFirewallRules and OutboundFirewallRules returned from this method always contain at least 1 item
                        if (rule.Dir == TrafficDirection.In)
                        {
                            inboundRulesCollection.Add(rule);
                        }
                        else
                        {
                            outboundRulesCollection.Add(rule);
                        }
                    }
                }

                regRule = ruleUtility.GetKey(++index);
            }

            // Each collection is assigned only when it is non-empty, so an absent direction stays
            // null instead of becoming an empty list.
            if (inboundRulesCollection.Count != 0)
            {
                InboundFirewallRules = inboundRulesCollection;
            }

            if (outboundRulesCollection.Count == 0)
            {
                return;
            }

            OutboundFirewallRules = outboundRulesCollection;
        }


        private FirewallRule PopulateFirewallRule(RegistrySetting regSetting, string ruleText)
        {
            FirewallRule rule = new FirewallRule(regSetting)
            {
                Id = (regSetting.Item as RegistryValue)?.Name,
                RawRuleText = ruleText
            };

            // Parse the key value, described in ruleText --> "v2.17|Action=Allow|Dir=In|Protocol=6|lport=109|RPort2_10=110|Name=POP3|"

            NameValueCollection ruleProps = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

            string[] settings = ruleText.Split('|');
            // The first segment is the version with its leading 'v' removed, for example "v2.17"
            // becomes "2.17". An empty rule text gives an empty version, which fails to parse and
            // returns the rule at once.
            rule.Version = settings[0].TrimStart('v'); // Ex: "v2.17" ...
            
            // Compare to rule version 3.0+
            try
            {
                // Rule text of version 3.0 or later, or with a version that does not parse as a
                // number, returns at once. Such a rule carries only Id, RawRuleText and Version.
                // Parsing uses the invariant culture, so "2.17" reads as 2.17 on every locale.
                if (Convert.ToDouble(rule.Version, NumberFormatInfo.InvariantInfo) >= 3.0)
                {
                    return rule;
                }
            }
            catch (FormatException)
            {
                return rule;
            }
            catch (OverflowException)
            {
                return rule;
            }

            foreach (string setting in settings) // At "=" ... e.g., "Action=Allow", "Dir=In", "Protocol=6", "RPort2_10=110", "lport=109", ...
            {
                // A segment is kept only when it splits into exactly two parts. The version
                // segment has no '=' and the empty tail after the final '|' has none either, so
                // both are skipped. A value that itself contains '=' is dropped.
                string[] kv = setting.Split('=');
                if (kv.Length == 2)
                {
                    ruleProps.Add(kv[0], kv[1]);
                }
            }

            // The LPort and LPort2_10 values are merged into LPort, the RPort and RPort2_10 values into RPort.


            // Action is a required field
            string[] ruleAction = ruleProps.GetValues(action);
            // Only the first Action value is used. When Action is absent, the rule keeps the
            // default value of its Action property.
            if (ruleAction != null && ruleAction.Any())
            {
                rule.Action = (FirewallRuleAction)FirewallEnum.Parse(typeof(FirewallRuleAction), ruleAction[0]);
            }
            else
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field FirewallRule.Action ... ");
            }


            // Name is a required field
            string[] nameOfRule = ruleProps.GetValues(name);
            rule.Name = nameOfRule?[0];


            // Dir is a required field
            string[] ruleDirection = ruleProps.GetValues(dir);
            // When Dir is absent, the rule still returns with the default Dir value and is sorted
            // by that value in PopulateFirewallRules.
            if (ruleDirection != null)
            {
                rule.Dir = (TrafficDirection)FirewallEnum.Parse(typeof(TrafficDirection), ruleDirection[0]);
            }
            else
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field FirewallRule.Dir ... discarding rule");
            }

            string[] application = ruleProps.GetValues(app);
            rule.App = application?[0];

            string[] serviceName = ruleProps.GetValues(svc);
            rule.Svc = serviceName?[0];

            string[] interfaceName = ruleProps.GetValues(iF);
            rule.IF = interfaceName != null ? new Collection<string>(interfaceName) : null;


            // IFType - ENUM; based on the values, can be more than one ...
            string[] interfaceType = ruleProps.GetValues(iFType);
            if (interfaceType != null)
            {
                rule.IFType = new Collection<InterfaceType>();
                foreach (string interfaceSetting in interfaceType)
                {
                    rule.IFType.Add((InterfaceType)FirewallEnum.Parse(typeof(InterfaceType), interfaceSetting));
                }
            }


            // Profile - ENUM; based on the values, can be more than one ...
            string[] firewallProfile = ruleProps.GetValues(profile);
            if (firewallProfile != null)
            {
                rule.Profile = new Collection<FirewallProfile>();
                foreach (string profileIteration in firewallProfile)
                {
                    rule.Profile.Add((FirewallProfile)FirewallEnum.Parse(typeof(FirewallProfile), profileIteration));
                }
            }

            string[] la4IP = ruleProps.GetValues(la4);
            rule.LA4 = la4IP != null ? new Collection<string>(la4IP) : null;


            string[] la6IP = ruleProps.GetValues(la6);
            rule.LA6 = la6IP != null ? new Collection<string>(la6IP) : null;

            string[] raIP4 = ruleProps.GetValues(ra4);
            rule.RA4 = raIP4 != null ? new Collection<string>(raIP4) : null;

            string[] ra6IP = ruleProps.GetValues(ra6);
            rule.RA6 = ra6IP != null ? new Collection<string>(ra6IP) : null;


            string[] lPorts = ruleProps.GetValues(lPort);
            string[] lPorts2_10 = ruleProps.GetValues(lPort2_10);
            // The LPort values come first and the LPort2_10 values follow, each in text order. For
            // example, "LPort=80|LPort2_10=443" gives [80, 443]. If both are absent, LPort is null
            // rather than an empty list.
            Collection<string> mergedPorts = new Collection<string>();

            if (lPorts != null)
            {
                foreach (string port in lPorts)
                {
                    mergedPorts.Add(port);
                }
            }

            if (lPorts2_10 != null)
            {
                foreach (string port in lPorts2_10)
                {
                    mergedPorts.Add(port);
                }
            }

            rule.LPort = mergedPorts.Count > 0 ? mergedPorts : null;

            string[] rPorts = ruleProps.GetValues(rPort);
            string[] rPorts2_10 = ruleProps.GetValues(rPort2_10);
            // A fresh list is created here so that the remote ports are not appended to the local
            // ports already held by rule.LPort.
            mergedPorts = new Collection<string>();

            if (rPorts != null)
            {
                foreach (string port in rPorts)
                {
                    mergedPorts.Add(port);
                }
            }

            if (rPorts2_10 != null)
            {
                foreach (string port in rPorts2_10)
                {
                    mergedPorts.Add(port);
                }
            }

            rule.RPort = mergedPorts.Count > 0 ? mergedPorts : null;


            string[] proto = ruleProps.GetValues(protocol);
            rule.Protocol = proto?[0];

            string[] icmp4Type = ruleProps.GetValues(icmp4);
            rule.ICMP4 = icmp4Type != null ? new Collection<string>(icmp4Type) : null;


            string[] icmp6Type = ruleProps.GetValues(icmp6);
            rule.ICMP6 = icmp6Type != null ? new Collection<string>(icmp6Type) : null;


            // Format: "@firewallapi.dll,-32260"
            string[] uiDescription = ruleProps.GetValues(desc);
            rule.Desc = uiDescription?[0];

            string[] activity = ruleProps.GetValues(active);
            if (activity != null)
            {
                // Only a case-insensitive "true" sets Active. Any other text sets it false, and an
                // absent key leaves the property's default.
                rule.Active = string.Compare(activity[0], "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            string[] lsmSetting = ruleProps.GetValues(lsm);
            if (lsmSetting != null)
            {
                rule.LSM = string.Compare(lsmSetting[0], "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            string[] edgeSetting = ruleProps.GetValues(edge);
            if (edgeSetting != null)
            {
                rule.Edge = string.Compare(edgeSetting[0], "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            string[] embedCtxtSetting = ruleProps.GetValues(embedCtxt);
            rule.EmbedCtxt = embedCtxtSetting?[0];


            string[] platformCSV = ruleProps.GetValues(platform);
            rule.Platform = platformCSV != null ? new Collection<string>(platformCSV) : null;


            // Rule Version 2.30+
            string[] rmAuthSsdlString = ruleProps.GetValues(rmAuth);
            rule.RMAuth = rmAuthSsdlString?[0];

            string[] ruAuthSsdlString = ruleProps.GetValues(ruAuth);
            rule.RUAuth = ruAuthSsdlString?[0];


            // Rule Version 3.0+
            string[] ruleSecurityEncryptRemoteAuthString = ruleProps.GetValues(security);
            if (ruleSecurityEncryptRemoteAuthString != null)
            {
                // This field is parsed only from text below version 3.0, because newer text
                // returned earlier.
                rule.Security = (SecurityLevel?)FirewallEnum.Parse(typeof(SecurityLevel), ruleSecurityEncryptRemoteAuthString[0]);
            }

            return rule;
        }


        private void PopulateConnectionSecurityRules(RegUtility regUtility)
        {
            Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Getting Windows Firewall connection security rules ...");

            RegUtility connectionSecutityConstraintUtility = regUtility.Values(connectionSecurityRulesKey);

            if (connectionSecutityConstraintUtility == null)
            {
                return;
            }

            int index = 0;
            RegistrySetting regCsRule = connectionSecutityConstraintUtility.GetKey(index);
            Collection<ConnectionSecurityRule> rules = new Collection<ConnectionSecurityRule>();

            while (regCsRule != null)
            {
                if (regCsRule.Item is RegistryValue keyValue)
                {
                    ConnectionSecurityRule rule = PopulateConnectionSecurityRule(regCsRule, keyValue.GetString());

                    if (rule != null)
                    {
                        // ConnectionSecurityRules returned from this method always contain at least 1 item
                        rules.Add(rule);
                    }
                }

                regCsRule = connectionSecutityConstraintUtility.GetKey(++index);
            }

            if (rules.Count == 0)
            {
                return;
            }

            ConnectionSecurityRules = rules;
        }

        private ConnectionSecurityRule PopulateConnectionSecurityRule(RegistrySetting regSetting, string ruleText)
        {
            ConnectionSecurityRule csrule = new ConnectionSecurityRule(regSetting)
            {
                Id = (regSetting.Item as RegistryValue)?.Name,
                RawRuleText = ruleText
            };

            // Parse the key value, described in ruleText ... "v2.30|Action=Block|ForceEncryption=Yes|EP1_4=192.168.2.0/24|Auth1Set={E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE3}|Active=true|EP1_6=2001::/64|"

            NameValueCollection ruleProps = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

            string[] settingsSplit = ruleText.Split('|');
            csrule.Version = settingsSplit[0].TrimStart('v'); // Ex: "v2.30" ...


            // Compare to rule version 3.0+
            try
            {
                // The same version gate as firewall rules applies: version 3.0 or later, or an
                // unparsable version, returns a rule with only Id, RawRuleText and Version.
                if (Convert.ToDouble(csrule.Version, NumberFormatInfo.InvariantInfo) >= 3.0)
                {
                    return csrule;
                }
            }
            catch (FormatException)
            {
                return csrule;
            }
            catch (OverflowException)
            {
                return csrule;
            }


            foreach (string setting in settingsSplit) // At "=" ... e.g., "Action=Allow", "Dir=In", "Protocol=6", "RPort2_10=110", "lport=109", ...
            {
                string[] kv = setting.Split('=');
                if (kv.Length == 2)
                {
                    ruleProps.Add(kv[0], kv[1]);
                }
            }


            // Action is a required field
            string[] settings = ruleProps.GetValues(action);
            // Only the first Action value is used. When Action is absent, only a debug message is
            // logged and the rule is still returned.
            if (settings != null)
            {
                csrule.Action = (ConnectionSecurityRuleAction)FirewallEnum.Parse(typeof(ConnectionSecurityRuleAction), settings[0]);
            }
            else
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field ConnectionSecurityRule.Action ... ");
            }


            // Name is a required field
            string[] nameOfRule = ruleProps.GetValues(name);
            csrule.Name = nameOfRule?[0];

            string[] interfaceName = ruleProps.GetValues(iF);
            csrule.IF = interfaceName != null ? new Collection<string>(interfaceName) : null;


            // IFType - ENUM; based on the values, can be more than one ...
            string[] interfaceType = ruleProps.GetValues(iFType);
            if (interfaceType != null)
            {
                csrule.IFType = new Collection<InterfaceType>();
                foreach (string interfaceSetting in interfaceType)
                {
                    csrule.IFType.Add((InterfaceType)FirewallEnum.Parse(typeof(InterfaceType), interfaceSetting));
                }
            }


            // Profile - ENUM; based on the values, can be more than one ...
            string[] firewallProfile = ruleProps.GetValues(profile);
            if (firewallProfile != null)
            {
                csrule.Profile = new Collection<FirewallProfile>();
                foreach (string profileIteration in firewallProfile)
                {
                    csrule.Profile.Add((FirewallProfile)FirewallEnum.Parse(typeof(FirewallProfile), profileIteration));
                }
            }


            string[] endpoint1IPV4 = ruleProps.GetValues(ep1_4);
            csrule.EP1_4 = endpoint1IPV4 != null ? new Collection<string>(endpoint1IPV4) : null;


            string[] endpoint1IPV6 = ruleProps.GetValues(ep1_6);
            csrule.EP1_6 = endpoint1IPV6 != null ? new Collection<string>(endpoint1IPV6) : null;


            string[] endpoint2IPV4 = ruleProps.GetValues(ep2_4);
            csrule.EP2_4 = endpoint2IPV4 != null ? new Collection<string>(endpoint2IPV4) : null;


            string[] endpoint2IPV6 = ruleProps.GetValues(ep2_6);
            csrule.EP2_6 = endpoint2IPV6 != null ? new Collection<string>(endpoint2IPV6) : null;


            // Protocol - String, values in range [0,255]
            string[] proto = ruleProps.GetValues(protocol);
            csrule.Protocol = proto?[0];


            string[] ep1PortList = ruleProps.GetValues(ep1Port);
            csrule.EP1Port = ep1PortList != null ? new Collection<string>(ep1PortList) : null;


            string[] ep2PortList = ruleProps.GetValues(ep2Port);
            csrule.EP2Port = ep2PortList != null ? new Collection<string>(ep2PortList) : null;


            // Define certificates for authentication using an Authentication Set
            string[] phase1authenticationSet = ruleProps.GetValues(auth1Set);
            // A missing Auth1Set is logged but the rule is still kept.
            if (phase1authenticationSet != null)
            {
                csrule.Auth1Set = phase1authenticationSet[0];
            }
            else
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field ConnectionSecurityRule.Auth1Set ... ");
            }

            // Define certificates for authentication using an Authentication Set
            string[] phase2authenticationSet = ruleProps.GetValues(auth2Set);
            csrule.Auth2Set = phase2authenticationSet?[0];


            // Specify the protection level to use for phase 2 key material generation
            string[] phase2cryptographicSet = ruleProps.GetValues(crypto2Set);
            // A missing Crypto2Set is logged but the rule is still kept.
            if (phase2cryptographicSet != null)
            {
                csrule.Crypto2Set = phase2cryptographicSet[0];
            }
            else
            {
                Logger.Debug($"{GetType()} {System.Reflection.MethodBase.GetCurrentMethod()} Error retrieving required field ConnectionSecurityRule.Crypto2Set ... ");
            }


            // Identifies the IPsec tunnel entry points using an IP packet structure
            string[] remoteTunnel4 = ruleProps.GetValues(rTunnel4);
            csrule.RTunnel4 = remoteTunnel4?[0];

            string[] remoteTunnel6 = ruleProps.GetValues(rTunnel6);
            csrule.RTunnel6 = remoteTunnel6?[0];

            string[] localTunnel4 = ruleProps.GetValues(lTunnel4);
            csrule.LTunnel4 = localTunnel4?[0];

            string[] localTunnel6 = ruleProps.GetValues(lTunnel6);
            csrule.LTunnel6 = localTunnel6?[0];


            // A brief comment about a policy
            string[] uiDescription = ruleProps.GetValues(desc);
            csrule.Desc = uiDescription?[0];

            string[] activity = ruleProps.GetValues(active);
            if (activity != null)
            {
                csrule.Active = string.Compare(activity[0], "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            string[] embedCtxtSetting = ruleProps.GetValues(embedCtxt);
            csrule.EmbedCtxt = embedCtxtSetting?[0];


            string[] platformCSV = ruleProps.GetValues(platform);
            csrule.Platform = platformCSV != null ? new Collection<string>(platformCSV) : null;

            return csrule;
        }



        #region Auth and Crypto Sets code block

        private Collection<string> IsolateImmediateSubkeys(string parentKey, Collection<string> possibleSubkeys)
        {
            if (parentKey == null || possibleSubkeys == null)
            {
                return null;
            }

            Collection<string> retVal = new Collection<string>();

            foreach (string possSubkey in possibleSubkeys)
            {
                // Only keys exactly one level below parentKey are kept. The part before the last
                // backslash must equal the parent for that many characters. For parent "A\B", the
                // key "A\B\C" compares "A\B" with "A\B" and is kept. The key "A\B\C\0000" compares
                // "A\B" with "A\B\C" and is dropped. Keys with no backslash are dropped.
                int lastSlashIndex = possSubkey.LastIndexOf('\\');

                // The Contains check keeps the first occurrence of a duplicate path and preserves
                // the order of first appearance.
                if (lastSlashIndex >= 0
                    && string.Compare(parentKey, 0, possSubkey, 0, lastSlashIndex, StringComparison.OrdinalIgnoreCase) == 0
                    && !retVal.Contains(possSubkey))
                {
                    retVal.Add(possSubkey);
                }
            }


            // An empty result becomes null, which PopulateSets treats as having no sets.
            if (retVal.Count == 0)
            {
                return null;
            }

            return retVal;
        }


        private bool AtLeastOneSubkeyIsPresent(string parentKey, string[] possibleSubkeys)
        {
            if (possibleSubkeys != null
                && parentKey != null)
            {
                foreach (string possSubkey in possibleSubkeys)
                {
                    // Matching at any depth lets a suite count as present even if only its deeper
                    // keys carry values.
                    if (RegUtility.IsSubKey(possSubkey, parentKey))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        private RegistrySetting FindFirstSubkeyRegistrySetting(RegUtility regUtility, string parentKey)
        {
            int index = 0;
            RegistrySetting regSetting = regUtility.GetKey(index);

            while (regSetting != null)
            {
                // This returns the first setting, in list order, at the set key or below it. It
                // becomes the source setting passed to the set's constructor, and it is null if
                // nothing matches.
                if (RegUtility.IsSubKey(regSetting.KeyPath, parentKey))
                {
                    return regSetting;
                }

                regSetting = regUtility.GetKey(++index);
            }

            return null;
        }


        private IList PopulateSets(RegUtility regUtility, string setsKey, out object defaultSet, string defaultSetGUID, DelegateSetBuilder PopulateSet, IList newSets)
        {
            defaultSet = null;

            Collection<string> allSetKeys;

            try
            {
                // When SubKeys yields null, the Collection constructor throws
                // ArgumentNullException. That is taken to mean the sets key has no subkeys, so
                // null is returned and the out default stays null.
                allSetKeys = new Collection<string>(regUtility.SubKeys(setsKey));
            }
            catch (ArgumentNullException)
            {
                return null;
            }

            // SubKeys() is a method for grabbing all subkeys, regardless of depth from the returned list root ... we only want the immediate subkeys.
            Collection<string> setKeys = IsolateImmediateSubkeys(setsKey, allSetKeys);
            if (setKeys == null)
            {
                return null;
            }


            // We may know the GUID for the DefaultSet, but not its index value into the set list.
            string defaultSetID = defaultSetGUID != null
                ? regUtility.Value(setsKey, defaultSetGUID)?.GetString()
                : null;


            foreach (var setKey in setKeys)
            {
                if (defaultSetID != null
                    && setKey.EndsWith("}", StringComparison.OrdinalIgnoreCase))
                {
                    int iStartGUID = setKey.LastIndexOf('\\');

                    try
                    {
                        // A key whose last segment starts with the default-set GUID followed by
                        // "{" belongs to the default-set family and never reaches the ordinary set
                        // list. Only the one whose segment begins with the ID stored under the
                        // GUID value becomes the default set. For example, with GUID "{G}" and
                        // stored ID "{G}{X}", the key "...\{G}{X}" becomes the default and
                        // "...\{G}{Y}" is skipped. If the offsets fall outside the key, the
                        // exception is swallowed and the key is handled as an ordinary set.
                        if (string.Compare(setKey, iStartGUID + 1, defaultSetGUID + "{", 0, defaultSetGUID.Length + 1, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (string.Compare(setKey, iStartGUID + 1, defaultSetID, 0, defaultSetID.Length, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                defaultSet = PopulateSet(regUtility, setKey);
                            }

                            continue;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                }

                // Every immediate subkey that is not part of the default-set family becomes one
                // set, in the order its key first appeared.
                object newSet = PopulateSet(regUtility, setKey);

                if (newSet != null)
                {    
                    newSets.Add(newSet);
                }
            }


            // When no sets were built the result is null, so the matching collection property
            // stays null rather than empty.
            if (newSets.Count == 0)
            {
                return null;
            }

            return newSets;
        }


        private string GetStringValue(RegUtility regUtility, string key, string value)
        {
            return regUtility.Value(key, value)?.GetString();
        }


        private ConnectionSecurityAuthenticationSet PopulateConnectionSecurityAuthenticationSet(RegUtility regUtility, string authenticationSetKey)
        {
            ConnectionSecurityAuthenticationSet authenticationSet = new ConnectionSecurityAuthenticationSet(FindFirstSubkeyRegistrySetting(regUtility, authenticationSetKey))
            {
                Name = GetStringValue(regUtility, authenticationSetKey, name),
                Version = GetStringValue(regUtility, authenticationSetKey, version),
                Description = GetStringValue(regUtility, authenticationSetKey, description),
                EmbedCtxt = GetStringValue(regUtility, authenticationSetKey, embedCtxt)
            };

            // GUID at end of key path name, after just prior most recent slash.
            int iStartGUID = authenticationSetKey.LastIndexOf('\\');
            // The GUID is the last path segment, for example "...\Phase1AuthenticationSets\{X}"
            // gives "{X}". With no backslash after position 0, GUID is left unset.
            if (iStartGUID > 0)
            {
                authenticationSet.GUID = authenticationSetKey.Substring(iStartGUID + 1);
            }

            authenticationSet.AuthenticationSuites = (Collection<ConnectionSecurityAuthenticationSuite>)this.PopulateSuites(regUtility, authenticationSetKey, new DelegateSuiteBuilder(this.PopulateConnectionSecurityAuthenticationSuite), new Collection<ConnectionSecurityAuthenticationSuite>());

            return authenticationSet;
        }

        private ConnectionSecurityPhase1CryptographicSet PopulateConnectionSecurityPhase1CryptographicSet(RegUtility regUtility, string phase1CryptoSetKey)
        {
            ConnectionSecurityPhase1CryptographicSet phase1CryptoSet = new ConnectionSecurityPhase1CryptographicSet(FindFirstSubkeyRegistrySetting(regUtility, phase1CryptoSetKey))
            {
                Name = GetStringValue(regUtility, phase1CryptoSetKey, name),
                Version = GetStringValue(regUtility, phase1CryptoSetKey, version),
                Description = GetStringValue(regUtility, phase1CryptoSetKey, description),
                EmbedCtxt = GetStringValue(regUtility, phase1CryptoSetKey, embedCtxt),
                TimeoutMinutes = GetStringValue(regUtility, phase1CryptoSetKey, timeoutMinutes),
                TimeoutSessions = GetStringValue(regUtility, phase1CryptoSetKey, timeoutSessions)
            };

            // GUID at end of key path name, after just prior most recent slash.
            int iStartGUID = phase1CryptoSetKey.LastIndexOf('\\');
            if (iStartGUID > 0)
            {
                phase1CryptoSet.GUID = phase1CryptoSetKey.Substring(iStartGUID + 1);
            }

            RegistryValue regValue = regUtility.Value(phase1CryptoSetKey, doNotSkipDH);
            if (regValue != null)
            {
                // Only a case-insensitive "true" sets this flag, and any other text clears it.
                phase1CryptoSet.DoNotSkipDH = string.Compare(regValue.GetString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            phase1CryptoSet.Phase1CryptoSuites = (Collection<ConnectionSecurityPhase1CryptographicSuite>)this.PopulateSuites(regUtility, phase1CryptoSetKey, new DelegateSuiteBuilder(this.PopulateConnectionSecurityPhase1CryptographicSuite), new Collection<ConnectionSecurityPhase1CryptographicSuite>());

            return phase1CryptoSet;
        }

        private ConnectionSecurityPhase2CryptographicSet PopulateConnectionSecurityPhase2CryptographicSet(RegUtility regUtility, string phase2CryptoSetKey)
        {
            ConnectionSecurityPhase2CryptographicSet phase2CryptoSet = new ConnectionSecurityPhase2CryptographicSet(FindFirstSubkeyRegistrySetting(regUtility, phase2CryptoSetKey))
            {
                Name = GetStringValue(regUtility, phase2CryptoSetKey, name),
                Version = GetStringValue(regUtility, phase2CryptoSetKey, version),
                Description = GetStringValue(regUtility, phase2CryptoSetKey, description),
                EmbedCtxt = GetStringValue(regUtility, phase2CryptoSetKey, embedCtxt)
            };

            // GUID at end of key path name, after just prior most recent slash.
            int iStartGUID = phase2CryptoSetKey.LastIndexOf('\\');
            if (iStartGUID > 0)
            {
                phase2CryptoSet.GUID = phase2CryptoSetKey.Substring(iStartGUID + 1);
            }

            RegistryValue regValue = regUtility.Value(phase2CryptoSetKey, pfs);
            if (regValue != null)
            {
                phase2CryptoSet.PFS = (PerfectForwardSecrecy)FirewallEnum.Parse(typeof(PerfectForwardSecrecy), regValue.GetString());
            }

            phase2CryptoSet.Phase2CryptoSuites = (Collection<ConnectionSecurityPhase2CryptographicSuite>)this.PopulateSuites(regUtility, phase2CryptoSetKey, new DelegateSuiteBuilder(this.PopulateConnectionSecurityPhase2CryptographicSuite), new Collection<ConnectionSecurityPhase2CryptographicSuite>());

            return phase2CryptoSet;
        }

        /// <summary>
        /// A delegate for handling Authentication and Cryptographic Sets, which derive from a parent key child key paths.
        /// </summary>
        private delegate object DelegateSetBuilder(RegUtility regUtility, string setKey);

        /// <summary>
        /// A delegate for handling auth/Crypto Sub Sets which derive from an auth/Crypto Set's child key paths and which derive from those Sub Sets parent key subpaths (grand child keys of the auth/Crypto Set).
        /// </summary>
        private delegate object DelegateSuiteBuilder(RegUtility regUtility, string setKey);

        private IList PopulateSuites(RegUtility regUtility, string setKey, DelegateSuiteBuilder PopulateSuite, IList newSuites)
        {
            int index = 0;
            string[] allSuiteKeys = regUtility.SubKeys(setKey);
            // Suites are numbered subkeys in four-digit form, so index 0 gives "...\0000" and
            // index 12 gives "...\0012". Reading starts at 0000 and stops at the first missing
            // number. With 0000, 0001 and 0003 present, 0003 is never read.
            string suiteKey = setKey + @"\" + index.ToString("D4", CultureInfo.InvariantCulture);

            // The loop runs only while some registry key lies at or below the current suite key.
            // maxSuites caps the loop at 10000 iterations, so indices 0000 through 9999 at most.
            while (AtLeastOneSubkeyIsPresent(suiteKey, allSuiteKeys) && index < maxSuites)
            {
                object newSuite = PopulateSuite(regUtility, suiteKey);
                // Each builder used here always returns a new object, so no null suite is added.
                newSuites.Add(newSuite);

                suiteKey = setKey + @"\" + (++index).ToString("D4", CultureInfo.InvariantCulture);
            }

            // With no suites the result is null rather than an empty list, so the set's suite
            // property stays unset.
            if (newSuites.Count == 0)
            {
                return null;
            }

            return newSuites;
        }


        private ConnectionSecurityAuthenticationSuite PopulateConnectionSecurityAuthenticationSuite(RegUtility regUtility, string authenticationSuiteKey)
        {
            ConnectionSecurityAuthenticationSuite authenticationSuite = new ConnectionSecurityAuthenticationSuite
            {
                SkipVersion = GetStringValue(regUtility, authenticationSuiteKey, skipVersion),
                CAName = GetStringValue(regUtility, authenticationSuiteKey, caName),
                SHKey = GetStringValue(regUtility, authenticationSuiteKey, shKey)
            };

            RegistryValue regValue = regUtility.Value(authenticationSuiteKey, method);
            if (regValue != null)
            {
                authenticationSuite.Method = (ConnectionSecurityAuthenticationSuiteMethod)FirewallEnum.Parse(typeof(ConnectionSecurityAuthenticationSuiteMethod), regValue.GetString());
            }

            regValue = regUtility.Value(authenticationSuiteKey, certAccountMapping);
            if (regValue != null)
            {
                // Only a case-insensitive "true" sets CertAccountMapping. The same rule applies to
                // ExcludeCAName and HealthCert below.
                authenticationSuite.CertAccountMapping = string.Compare(regValue.GetString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            regValue = regUtility.Value(authenticationSuiteKey, excludeCAName);
            if (regValue != null)
            {
                authenticationSuite.ExcludeCAName = string.Compare(regValue.GetString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            regValue = regUtility.Value(authenticationSuiteKey, healthCert);
            if (regValue != null)
            {
                authenticationSuite.HealthCert = string.Compare(regValue.GetString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            return authenticationSuite;
        }


        private ConnectionSecurityPhase1CryptographicSuite PopulateConnectionSecurityPhase1CryptographicSuite(RegUtility regUtility, string phase1CryptographicSuiteKey)
        {
            ConnectionSecurityPhase1CryptographicSuite phase1CryptoSuite = new ConnectionSecurityPhase1CryptographicSuite
            {
                SkipVersion = GetStringValue(regUtility, phase1CryptographicSuiteKey, skipVersion)
            };

            RegistryValue regValue = regUtility.Value(phase1CryptographicSuiteKey, keyExchange);
            if (regValue != null)
            {
                phase1CryptoSuite.KeyExchange = (KeyExchangeAlgorithm)FirewallEnum.Parse(typeof(KeyExchangeAlgorithm), regValue.GetString());
            }

            regValue = regUtility.Value(phase1CryptographicSuiteKey, encryption);
            if (regValue != null)
            {
                phase1CryptoSuite.Encryption = (EncryptionAlgorithm)FirewallEnum.Parse(typeof(EncryptionAlgorithm), regValue.GetString());
            }

            regValue = regUtility.Value(phase1CryptographicSuiteKey, hash);
            if (regValue != null)
            {
                phase1CryptoSuite.Hash = (HashAlgorithm)FirewallEnum.Parse(typeof(HashAlgorithm), regValue.GetString());
            }

            return phase1CryptoSuite;
        }


        private ConnectionSecurityPhase2CryptographicSuite PopulateConnectionSecurityPhase2CryptographicSuite(RegUtility regUtility, string phase2CryptographicSuiteKey)
        {
            ConnectionSecurityPhase2CryptographicSuite phase2CryptoSuite = new ConnectionSecurityPhase2CryptographicSuite
            {
                SkipVersion = GetStringValue(regUtility, phase2CryptographicSuiteKey, skipVersion),
                TimeoutMinutes = GetStringValue(regUtility, phase2CryptographicSuiteKey, timeoutMinutes),
                TimeoutKBytes = GetStringValue(regUtility, phase2CryptographicSuiteKey, timeoutKBytes)
            };

            RegistryValue regValue = regUtility.Value(phase2CryptographicSuiteKey, protocol);
            if (regValue != null)
            {
                phase2CryptoSuite.Protocol = (Protocol)FirewallEnum.Parse(typeof(Protocol), regValue.GetString());
            }

            regValue = regUtility.Value(phase2CryptographicSuiteKey, encryption);
            if (regValue != null)
            {
                phase2CryptoSuite.Encryption = (EncryptionAlgorithm)FirewallEnum.Parse(typeof(EncryptionAlgorithm), regValue.GetString());
            }

            regValue = regUtility.Value(phase2CryptographicSuiteKey, ahHash);
            if (regValue != null)
            {
                phase2CryptoSuite.AHHash = (AHHashAlgorithm)FirewallEnum.Parse(typeof(AHHashAlgorithm), regValue.GetString());
            }

            regValue = regUtility.Value(phase2CryptographicSuiteKey, espHash);
            if (regValue != null)
            {
                phase2CryptoSuite.ESPHash = (ESPHashAlgorithm)FirewallEnum.Parse(typeof(ESPHashAlgorithm), regValue.GetString());
            }

            return phase2CryptoSuite;
        }

        #endregion

    }
}
