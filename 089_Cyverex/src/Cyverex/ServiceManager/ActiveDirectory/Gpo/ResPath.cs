/*
 * Holds a tree of slash-separated display paths for Group Policy settings, each built by string
 * interpolation from its parent field, so a setting's full location reads from a root category
 * down to its leaf. Callers either read the fields directly or pass name fragments to Get, which
 * joins them into a field name and looks that field up by reflection. All paths are computed once,
 * when the type initializes, and nothing else keeps state.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

public static class ResPath
{
    /// <summary>
    /// Joins the keys with no separator into one field name, so Get("Account", "Password") looks up
    /// AccountPassword and returns "Policies/Windows Settings/Security Settings/Account
    /// Policies/Password Policy".
    /// </summary>
    public static string Get(params object[] keys)
    {
        // GetField matches the name case-sensitively and finds only public fields. If no field has
        // the joined name, it returns null and the chained GetValue call throws a
        // NullReferenceException. The argument to GetValue is null because every field here is
        // static.
        return typeof(ResPath).GetField(string.Join("", keys)).GetValue(null).ToString();
    }

    /// <summary>
    /// These two root names are not prefixed onto any other path here, so callers that need a full
    /// location must combine them with the relative paths below.
    /// </summary>
    public static string Computer = "Computer Configuration";

    public static string User = "User Configuration";

    public static string WindowsSettings = "Policies/Windows Settings";

    public static string AdmTemplates = "Policies/Administrative Templates";

    public static string PreferencesWindowsSettings = "Preferences/Windows Settings";

    public static string PreferencesControlPanel = "Preferences/Control Panel Settings";

    /// <summary>
    /// Static field initializers run in textual order, so every derived path must come after the
    /// field it interpolates. If Security were moved above WindowsSettings, it would read a
    /// still-null value that interpolates as empty and become "/Security Settings".
    /// </summary>
    public static string Security = $"{WindowsSettings}/Security Settings";

    public static string Account = $"{Security}/Account Policies";

    /// <summary>
    /// A path can nest three or more levels deep. Here Account expands to Security, Security
    /// expands to WindowsSettings, and the result is "Policies/Windows Settings/Security
    /// Settings/Account Policies/Password Policy".
    /// </summary>
    public static string AccountPassword = $"{Account}/Password Policy";

    public static string AccountAccountLockout = $"{Account}/Account Lockout Policy";

    public static string AccountKerberos = $"{Account}/Kerberos Policy";

    public static string LocalPolicies = $"{Security}/Local Policies";

    public static string LocalAudit = $"{LocalPolicies}/Audit Policy";

    public static string UserRightsAssignment = $"{LocalPolicies}/User Rights Assignment";

    public static string LocalSecurityOptions = $"{LocalPolicies}/Security Options";

    public static string EventLog = $"{Security}/Event Log";

    public static string RestrictedGroups = $"{Security}/Restricted Groups";

    public static string SystemServices = $"{Security}/System Services";

    public static string FileSystem = $"{Security}/File System";

    public static string Registry = $"{Security}/Registry";

    public static string Caps = $"{Security}/Central Access Policy Configuration";

    public static string Nrpt = $"{WindowsSettings}/Name Resolution Policy";

    public static string EQoS = $"{WindowsSettings}/Policy-based QoS";

    public static string AppControl = $"{Security}/Application Control Policies";

    public static string AdvancedAudit = $"{Security}/Advanced Audit Configuration";

    /// <summary>
    /// This path and the two that follow chain through AdvancedAudit, so
    /// GlobalObjectAccessAuditingFile ends in ".../Advanced Audit Configuration/Global Object
    /// Access Auditing/File".
    /// </summary>
    public static string GlobalObjectAccessAuditing = $"{AdvancedAudit}/Global Object Access Auditing";

    public static string GlobalObjectAccessAuditingFile = $"{GlobalObjectAccessAuditing}/File";

    public static string GlobalObjectAccessAuditingRegistry = $"{GlobalObjectAccessAuditing}/Registry";

    /// <summary>
    /// Unlike most paths here, this one hangs under AdmTemplates rather than Security.
    /// </summary>
    public static string ExtraRegistrySettings = $"{AdmTemplates}/Extra Registry Settings";

    public static string Scripts = $"{WindowsSettings}/Scripts";

    public static string ScriptsLogon = $"{Scripts}/Logon";

    public static string ScriptsLogoff = $"{Scripts}/Logoff";

    public static string ScriptsStartup = $"{Scripts}/Startup";

    public static string ScriptsShutdown = $"{Scripts}/Shutdown";

    public static string SoftwareRestrictionPolicies = $"{Security}/Software Restriction Policies";

    public static string SoftwareRestrictionPoliciesAdditionalRules = $"{SoftwareRestrictionPolicies}/Additional Rules";

    public static string FirewallPolicies = $"{Security}/Windows Firewall with Advanced Security";

    public static string FirewallPoliciesIn = $"{FirewallPolicies}/Inbound Rules";

    public static string FirewallPoliciesOut = $"{FirewallPolicies}/Outbound Rules";

    public static string FirewallPoliciesConSec = $"{FirewallPolicies}/Connection Security Settings";

    public static string NapClientPolicies = $"{Security}/Network Access Protection Client Management";

    public static string IPSecPolicies = $"{Security}/IP Security Policies on Active Directory";

    public static string LanPolicies = $"{Security}/Wired Network (802.3) Policies";

    public static string WLanPolicies = $"{Security}/Wireless Network (802.11) Policies";

    public static string PublicKeyPolicies = $"{Security}/Public Key Policies";

    public static string CertificatePathValidationSettings = $"{PublicKeyPolicies}/Certificate Path Validation Settings";

    public static string CertificatePathValidationSettingsStores = $"{CertificatePathValidationSettings}/Stores";

    public static string CertificatePathValidationSettingsTrustedPublishers = $"{CertificatePathValidationSettings}/Trusted Publishers";

    public static string CertificatePathValidationSettingsNetworkRetrieval = $"{CertificatePathValidationSettings}/Network Retrieval";

    /// <summary>
    /// This field's path ends in "/Revocation" even though the field name ends in
    /// NetworkRevocation. Get must be given keys that join to the field name, not the path text.
    /// </summary>
    public static string CertificatePathValidationSettingsNetworkRevocation = $"{CertificatePathValidationSettings}/Revocation";

    public static string EncryptingFileSystem = $"{PublicKeyPolicies}/Encrypting File System";

    public static string AutoEnrollmentSettings = $"{PublicKeyPolicies}/Certificate Services Client - Auto-Enrollment Settings";

    public static string TrustedRoot = $"{PublicKeyPolicies}/Trusted Root Certification Authorities";

    public static string EnterpriseTrust = $"{PublicKeyPolicies}/Enterprise Trust";

    public static string AutomaticCertificate = $"{PublicKeyPolicies}/Automatic Certificate Request Settings";

    public static string CredentialRoamingSettings = $"{PublicKeyPolicies}/Certificate Services Client - Credential Roaming Settings";

    public static string IntermediateCACertificate = $"{PublicKeyPolicies}/Intermediate Certification Authority Certificates";

    public static string TrustedPeopleCertificate = $"{PublicKeyPolicies}/Trusted People Certificates";

    public static string TrustedPublishersCertificate = $"{PublicKeyPolicies}/Trusted Publishers Certificates";

    public static string UntrustedCertificate = $"{PublicKeyPolicies}/Untrusted Certificates";

    /// <summary>
    /// The fields are public and not readonly, so assigning a new value to
    /// PreferencesWindowsSettings later would not change this path, which was already built during
    /// type initialization.
    /// </summary>
    public static string PreferencesEnrironment = $"{PreferencesWindowsSettings}/Environment Variables";

    public static string PreferencesFolders = $"{PreferencesWindowsSettings}/Folders";

    public static string PreferencesFiles = $"{PreferencesWindowsSettings}/Files";

    /// <summary>
    /// A standalone entry with no parent prefix, so Get("Properties") returns just "Properties".
    /// </summary>
    public static string Properties = "Properties";
}
