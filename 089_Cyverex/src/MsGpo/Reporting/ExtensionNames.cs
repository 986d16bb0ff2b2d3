/*
 * Holds the display names of Group Policy report extensions as string constants, so code that
 * reads or labels report sections can compare against one shared spelling. Because each value is a
 * const, it is copied into any calling assembly at compile time, and changing a string means
 * rebuilding those callers.
 */
namespace MsGpo.Reporting;

public static class ExtensionNames
{
    public const string SCRIPTS = "Scripts";
    public const string FR = "Folder Redirection";
    /// <summary>
    /// Matches must compare whole strings: "LanSvc Networks" is the tail of "WLanSvc Networks", so
    /// an EndsWith or Contains check for DOT3SVC also accepts WLANSVC.
    /// </summary>
    public const string WLANSVC = "WLanSvc Networks";
    public const string DOT3SVC = "LanSvc Networks";
    public const string IEM = "Internet Explorer Maintenance";
    public const string IPSEC = "IP security";
    public const string REGISTRY = "Registry";
    public const string SECURITY = "Security";
    public const string SI = "Software Installation";
    public const string RIS = "Remote Installation";
    public const string SAFER = "Software Restriction";
    public const string PUBLICKEY = "Public Key";
    public const string PPC = "Deployed Printer Connections Policy";
    public const string NAPCLIENTMGMT = "Network Access Protection Client Management";
    public const string WINDOWSFIREWALL = "Windows Firewall";
    public const string EQOS = "Policy-based QoS";
    public const string ADMCOMMENTS = "Administrative Templates Comments";
    public const string POWEROPTIONS = "Power Options";
    public const string ENVIRONMENTVARIABLES = "Environment Variables";
    public const string FOLDERS = "Folders";
    public const string DRIVEMAPS = "Drive Maps";
    public const string FILES = "Files";
    public const string SHORTCUTS = "Shortcuts";
    public const string DATASOURCES = "Data Sources";
    public const string INIFILES = "Ini Files";
    public const string DEVICES = "Devices";
    public const string SERVICES = "Services";
    public const string NETWORKSHARES = "Network Shares";
    public const string SCHEDULEDTASKS = "Scheduled Tasks";
    public const string NETWORKOPTIONS = "Network Options";
    public const string LUGS = "Local Users and Groups";
    public const string REGIONALOPTIONS = "Regional Options";
    public const string STARTMENU = "Start Menu";
    public const string PRINTERS = "Printers";
    public const string WINREGISTRY = "Windows Registry";
    public const string INTERNET = "Internet Options";
    public const string FOLDEROPTIONS = "Folder Options";
    public const string AUDITING = "Advanced Audit Configuration";
    public const string SRP = "Application Control Policies";
    public const string NRPT = "Name Resolution Policy";
    public const string CAPS = "Central Access Policy";
    /// <summary>
    /// This value begins with "Registry", so StartsWith(REGISTRY) matches both REGISTRY and
    /// REGISTRY_B. SECURITY_B relates to SECURITY the same way, and a case-insensitive
    /// Contains(SECURITY) also catches "IP security".
    /// </summary>
    public const string REGISTRY_B = "Registry (Setting controlled by a different authority)";
    public const string SECURITY_B = "Security (Setting controlled by a different authority)";
}
