/*
 * Collects Group Policy extension identifiers as string constants, each a GUID in braces with
 * hyphens. All 41 values differ, so a value maps back to at most one name. Because they are const,
 * the values are copied into referencing code at compile time, and changing one means rebuilding
 * those callers.
 */
namespace MsGpo.Reporting
{
    // https://learn.microsoft.com/en-us/previous-versions/windows/desktop/ee878692(v=vs.85)

    public static class ExtensionIDs
    {
        /// <summary>
        /// Each value is 38 characters long: 32 hex digits, four hyphens and two braces, so text of
        /// any other length cannot equal one.
        /// </summary>
        public const string SCRIPTS = "{42B5FAAE-6536-11D2-AE5A-0000F87571E3}";
        public const string FR = "{25537BA6-77A8-11D2-9B6C-0000F8080861}";
        public const string WLANSVC = "{0ACDD40C-75AC-47AB-BAA0-BF6DE7E7FE63}";
        /// <summary>
        /// This value and eight others here use lowercase hex letters in the third group, so a
        /// case-sensitive comparison matches only input spelled in the same case.
        /// </summary>
        public const string DOT3SVC = "{B587E2B1-4D59-4e7e-AED9-22B9DF11D053}";
        public const string IEM = "{A2E30F80-D7DE-11D2-BBDE-00C04F86AE3B}";
        public const string IPSEC = "{E437BC1C-AA7D-11D2-A382-00C04F991E27}";
        public const string REGISTRY = "{35378EAC-683F-11D2-A89A-00C04FBBCFA2}";
        public const string SECURITY = "{827D319E-6EAC-11D2-A4EA-00C04F79F83A}";
        public const string SI = "{C6DC5466-785A-11D2-84D0-00C04FB169F7}";
        public const string RIS = "{3060E8D0-7020-11D2-842D-00C04FA372D4}";
        /// <summary>
        /// This value and SECURITY differ only in their first group, so a suffix test cannot tell
        /// them apart; the whole string must be compared.
        /// </summary>
        public const string PUBLICKEY_OR_SAFER = "{B1BE8D72-6EAC-11D2-A4EA-00C04F79F83A}";
        public const string DISKQUOTA = "{3610EDA5-77EF-11D2-8DC5-00C04FA31A66}";
        public const string PPC = "{8A28E2C5-8D06-49A4-A08C-632DAA493E17}";
        public const string NAPCLIENTMGMT = "{A1BC4ECB-66B2-44E8-9915-BE02E84438BA}";
        public const string EQOS = "{FB2CA36D-0B40-4307-821B-A13B252DE56C}";
        public const string ADMCOMMENTS = "{6C5A2A86-9EB3-42b9-AA83-A7371BA011B9}";
        public const string POWEROPTIONS = "{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}";
        public const string ENVIRONMENTVARIABLES = "{0E28E245-9368-4853-AD84-6DA3BA35BB75}";
        public const string FOLDERS = "{6232C319-91AC-4931-9385-E70C2B099F0E}";
        public const string DRIVEMAPS = "{5794DAFD-BE60-433f-88A2-1A31939AC01F}";
        public const string FILES = "{7150F9BF-48AD-4da4-A49C-29EF4A8369BA}";
        public const string SHORTCUTS = "{C418DD9D-0D14-4efb-8FBF-CFE535C8FAC7}";
        public const string DATASOURCES = "{728EE579-943C-4519-9EF7-AB56765798ED}";
        public const string INIFILES = "{74EE6C03-5363-4554-B161-627540339CAB}";
        public const string DEVICES = "{1A6364EB-776B-4120-ADE1-B63A406A76B5}";
        public const string SERVICES = "{91FBB303-0CD5-4055-BF42-E512A681B325}";
        public const string NETWORKSHARES = "{6A4C88C6-C502-4f74-8F60-2CB23EDC24E2}";
        public const string SCHEDULEDTASKS = "{AADCED64-746C-4633-A97C-D61349046527}";
        public const string NETWORKOPTIONS = "{3A0DBA37-F8B2-4356-83DE-3E90BD5C261F}";
        public const string LUGS = "{17D89FEC-5C44-4972-B12D-241CAEF74509}";
        public const string REGIONALOPTIONS = "{E5094040-C46C-4115-B030-04FB2E545B00}";
        public const string STARTMENU = "{E4F48E54-F38D-4884-BFB9-D4D2E5729C18}";
        public const string PRINTERS = "{BC75B1ED-5833-4858-9BB8-CBF0B166DF9D}";
        public const string WINREGISTRY = "{B087BE9D-ED37-454f-AF9C-04291E351182}";
        public const string INTERNET = "{E47248BA-94CC-49c4-BBB5-9EB7F05183D0}";
        public const string FOLDEROPTIONS = "{A3F3E39B-5D83-4940-B954-28315B82F0A8}";
        public const string AUDITING = "{F3CCC681-B74C-4060-9F26-CD84525DCA2A}";
        public const string CAPS = "{16BE69FA-4209-4250-88CB-716CF41954E0}";
        /// <summary>
        /// REGISTRY_B and REGISTRY hold different GUIDs, as do SECURITY_B and SECURITY, so matching
        /// one name of a pair never matches the other.
        /// </summary>
        public const string REGISTRY_B = "{34E88FA3-31C8-4225-8BAE-701627CA406A}";
        public const string SECURITY_B = "{E71A236F-DB1E-43B2-B7BF-01CFBCC7D4C3}";
        public const string NRPT = "{F4D8C39A-F43D-42B4-9BDF-4E48D3044BA1}";
    }

}
