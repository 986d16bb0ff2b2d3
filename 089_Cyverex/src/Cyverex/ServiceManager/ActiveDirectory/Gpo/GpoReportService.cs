/*
 * Builds a readable report of a Group Policy object's settings, and converts between the
 * directory's native link and WMI-filter strings and the service's own models. GetGpoSettingsAsync
 * resolves the domain and makes a scratch folder. On a worker thread it then impersonates the
 * domain account, copies the policy's sysvol files into that folder and rewrites SIDs in them. It
 * then drives the Microsoft reporting assembly through reflection and dynamic calls to fill a
 * report object, which the settings converter turns into setting models. Extension GUID lists
 * decide which files are copied and which locally written extension parsers replace the library's
 * own. The link and filter methods parse or build gPLink and gPCWQLFilter strings, resolving each
 * referenced object through the lookup services.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using MsGpo.Reporting;
using MsGpo.Reporting.Extensions.Auditing;
using MsGpo.Reporting.Extensions.Dot3Svc;
using MsGpo.Reporting.Extensions.Scripts;
using MsGpo.Reporting.Extensions.WindowsFirewall;
using MsGpo.Reporting.Extensions.WLanSvc;
using File = System.IO.File;
using ILookupService = Cyverex.ServiceManager.ActiveDirectory.Contracts.ILookupService;
using IPartitionLookup = Cyverex.ServiceManager.ActiveDirectory.Contracts.IPartitionLookup;
using IAdDomainManager = Cyverex.ServiceManager.ActiveDirectory.Contracts.IAdDomainManager;
using IRequestService = Cyverex.ServiceManager.Provider.Contracts.IRequestService;
using SearchResultAttributeCollection = System.DirectoryServices.Protocols.SearchResultAttributeCollection;
using SearchResultEntry = System.DirectoryServices.Protocols.SearchResultEntry;
using SearchResultEntryExtensions = Cyverex.ServiceManager.ActiveDirectory.Extensions.SearchResultEntryExtensions;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Holds only the injected services; per-call data lives in locals and in the scratch folder
    /// made for that call, so calls do not share copied files or report objects.
    /// </summary>
    internal class GpoReportService : IGpoReportService
    {
        private readonly ILog _log;
        private readonly IGpoSettingsConverter _gpoSettingsConverter;
        /// <summary>
        /// Resolves distinguished names within a given domain to directory entries; used for linked
        /// policies and WMI filters.
        /// </summary>
        private readonly ILookupService _lookupService;
        private readonly IAdDomainManager _domainManager;
        /// <summary>
        /// Maps an object's DN to its naming-context partition, so links into another domain can be
        /// looked up in that domain.
        /// </summary>
        private readonly IPartitionLookup _partitionLookup;
        /// <summary>
        /// Fetches an entity by its service object path; used to recover a link's DN when the model
        /// carries only a path.
        /// </summary>
        private readonly IRequestService _requestService;
        /// <summary>
        /// Runs a delegate under the domain connection account, so sysvol and LDAP access use that
        /// account rather than the service's own identity.
        /// </summary>
        private readonly IRunAsService _runAsService;

        public GpoReportService(ILog log, IGpoSettingsConverter gpoSettingsConverter, ILookupService lookupService,
            IAdDomainManager domainManager, IPartitionLookup partitionLookup, IRequestService requestService, IRunAsService runAsService)
        {
            _log = log;
            _gpoSettingsConverter = gpoSettingsConverter;
            _lookupService = lookupService;
            _domainManager = domainManager;
            _partitionLookup = partitionLookup;
            _requestService = requestService;
            _runAsService = runAsService;
        }

        /// <summary>
        /// Returns the converted settings for one GPO version. Errors reported by the library or by
        /// the sysvol probe are appended to errorDetails when it is not null, and are not thrown.
        /// </summary>
        public async Task<IEnumerable<gpoPolicySetting>> GetGpoSettingsAsync(string domainId, string gpoGuid, int versionNumber,
            string originatingSource, List<string> errorDetails)
        {
            var domain = await _domainManager.GetByIdAsync(domainId);

            var dnsDomainName = domain.Connection.DomainName;
            // Qualifies a bare host name with the domain: "dc02" in "corp.example" gives
            // "dc02.corp.example". An empty source leaves null, so no fallback DC is tried.
            var originatingSourceDnsName = !string.IsNullOrEmpty(originatingSource)
                ? $"{originatingSource}.{dnsDomainName}"
                : null;
            var creds = new passwordCredential
            {
                name = domain.Connection.User,
                password = domain.Connection.Password
            };

            _log.Info($"Getting GPO settings: {gpoGuid}, {domain.OperationalDc}");

            string tempDirectory = Environment.ExpandEnvironmentVariables("%TEMP%");
            // A fresh GUID folder under %TEMP% keeps concurrent requests for the same GPO and
            // version from sharing copied files.
            var localSysVolPath = Path.Combine(tempDirectory, Guid.NewGuid().ToString(), gpoGuid, versionNumber.ToString());
            Directory.CreateDirectory(localSysVolPath);

            string[] errors = null;
            // ToArray runs inside Task.Run so the conversion also happens on the worker thread,
            // not lazily in the caller.
            var gpoSettings = await Task.Run(() =>
                GetGpoSettings(domain.OperationalDc, originatingSourceDnsName, versionNumber, domain.DistinguishedName, domainId, gpoGuid,
                    creds, localSysVolPath, domain.ObjectSid, out errors
                ).ToArray());

            if (errors?.Any() == true)
            {
                errorDetails?.AddRange(errors);
            }

            _log.Info($"Completed get GPO settings: {gpoGuid}; Count: {gpoSettings?.Length}");

            // Removes the version folder together with every copied and patched file; this runs
            // only after the settings above are materialized.
            Directory.Delete(localSysVolPath, recursive: true);

            return gpoSettings;
        }

        /// <summary>
        /// Returns the binary security descriptor of the GPO's sysvol folder, read while
        /// impersonating the domain account.
        /// </summary>
        public async Task<byte[]> GetGpoSecurityDescriptorAsync(string domainId, string gpoGuid, string originatingSource)
        {
            var domain = await _domainManager.GetByIdAsync(domainId);

            var dnsDomainName = domain.Connection.DomainName;

            var originatingSourceDnsName =
                !string.IsNullOrEmpty(originatingSource) ? $"{originatingSource}.{dnsDomainName}" : null;
            // The operational DC wins; the originating source is used only when no operational DC
            // is set.
            var dcDnsName = domain.OperationalDc ?? originatingSourceDnsName;

            var creds = new passwordCredential
            {
                name = domain.Connection.User,
                password = domain.Connection.Password
            };

            return _runAsService.RunImpersonated<byte[]>(creds.name, creds.password, () =>
            {
                // For example \\dc01.corp.example\sysvol\corp.example\Policies\{guid}, the
                // policy's folder on that DC's sysvol share.
                var dirPath = $"\\\\{dcDnsName}\\sysvol\\{dnsDomainName}\\Policies\\{gpoGuid}";
                _log.Info($"GPO: Get Security Descriptor of directory '{dirPath}'");

                var di = new DirectoryInfo(dirPath);
                var directorySecurity = di.GetAccessControl();

                // GetAccessControl with no arguments reads the access, owner and group sections,
                // so these are what the binary form carries.
                var securityDescriptorBytes = directorySecurity.GetSecurityDescriptorBinaryForm();
                return securityDescriptorBytes;
            });
        }


        /// <summary>
        /// Synchronous core of GetGpoSettingsAsync. errorDetails is null when the probe succeeded
        /// and the library reported nothing.
        /// </summary>
        public IEnumerable<gpoPolicySetting> GetGpoSettings(string dcDnsName, string originatingSourceDcDnsName, int versionNumber,
            string domainDistinguishedName, string domainId, string gpoGuid, passwordCredential creds, string localPath,
            string domainSID, out string[] errorDetails)
        {
            // The assembly is loaded before impersonation starts, under the service's own
            // identity.
            var gpoReportingAssembly = TryLoadMsGpoReportingLib();

            var gpResult = _runAsService.RunImpersonated<(object gpo, string[] errors)>(creds.name, creds.password, () =>
            {
                _log.Info("Running under account " + creds.name);

                // Share root, for example \\dc01.corp.example\sysvol\.
                var sysvolUncPath = @"\\" + dcDnsName + @"\sysvol\";
                string[] errors = null;
                object gpo = null;

                try
                {
                    _log.Info("Trying to access to SysVol on DC " + sysvolUncPath);

                    // Probes the share. The call throws when the share is unreachable or access is
                    // denied, which lands in the catch before any report work begins.
                    File.GetAttributes(sysvolUncPath);

                    gpo = CreateReport(gpoReportingAssembly, dcDnsName, originatingSourceDcDnsName, domainDistinguishedName,
                        gpoGuid, localPath, domainSID, out errors);
                }
                catch (Exception exception)
                {
                    _log.Error("Failed to get GPO settings", exception);
                    // Any failure, in the probe or inside CreateReport, collapses to a single
                    // message and leaves gpo null.
                    errors = new[] { exception.Message };
                }

                return (gpo, errors);
            });

            var rgpoReport = gpResult.gpo;
            errorDetails = gpResult.errors;
            // Conversion runs outside impersonation and receives a null report when CreateReport
            // returned early or threw.
            var gpoSettings = _gpoSettingsConverter.ConvertFromGpoReport(rgpoReport, domainId, domainSID);
            return gpoSettings;
        }

        /// <summary>
        /// Loads the strong-named reporting assembly; it throws if that exact identity cannot be
        /// resolved, and callers let the exception propagate.
        /// </summary>
        private Assembly TryLoadMsGpoReportingLib()
        {
            _log.Info("Trying to load assembly: Microsoft.GroupPolicy.Reporting");
            var assembly = Assembly.Load("Microsoft.GroupPolicy.Reporting, Version=2.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            return assembly;
        }

        /// <summary>
        /// Reads Version from the [General] section of gpt.ini and returns 0 when that section is
        /// absent. The value packs the user version in the high 16 bits and the computer version in
        /// the low 16 bits, as CreateReport splits it.
        /// </summary>
        private int GetSysvolVersion(string sysvolPath)
        {
            var gptinifile = Path.Combine(sysvolPath, "gpt.ini");
            var myParser = new IniParser(gptinifile);
            var version = 0;

            var genSection = (IniSection)myParser.Sections["General"];
            if (genSection != null)
            {
                var keys = genSection.GetKeyValueList();
                version = Convert.ToInt32((string)keys["Version"], CultureInfo.InvariantCulture);
            }

            return version;
        }

        /// <summary>
        /// Fills a reporting-library GPO object for one policy. Returns null when the policy's
        /// directory entry has no gPCFileSysPath or its folder has no gpt.ini. Runs inside the
        /// impersonated delegate, so LDAP binds and file reads use the domain account.
        /// </summary>
        public object CreateReport(Assembly asm, string dcDnsName, string originatingSourceDC, string domainDistinguishedName,
            string gpoIdentifier, string localSysVolPath, string domainSid, out string[] errorDetails)
        {
            errorDetails = null;
            var types = new ReflectionUtils(asm);

            // Raising the library's internal debug switch to Verbose and subscribing a listener
            // sends the library's trace output into this service's log.
            var dimTraceSwitch = types
                .GetTypeByName("Microsoft.GroupPolicy.Reporting.Utilities.Dbg")
                .GetField("Switch", BindingFlags.Static | BindingFlags.Public);

            var dbgTraceSwitch = (TraceSwitch)dimTraceSwitch.GetValue(null);
            dbgTraceSwitch.Level = TraceLevel.Verbose;

            Log4NetTraceListener.Subscribe(_log);

            dynamic reportFactory = types.New("Microsoft.GroupPolicy.Reporting.ReportFactory");
            // The factory initializes its ADM state first. Its private GlobalPdLocation is read
            // afterwards and passed to every GPOContext built below.
            reportFactory.InitializeAdm(null);

            var globalPdLocation = ReflectionUtils.GetField(reportFactory, "GlobalPdLocation", isPublic: false);

            dynamic gpo = asm.CreateInstance("Microsoft.GroupPolicy.Reporting.GPO");

            dynamic dsContext = types.New("Microsoft.GroupPolicy.Reporting.ServerContext", dcDnsName);

            // For example CN={guid},CN=Policies,CN=System,DC=corp,DC=example.
            var dn = "CN=" + gpoIdentifier + ",CN=Policies,CN=System," + domainDistinguishedName;
            _log.Debug("GPO Identifier: " + gpoIdentifier);
            _log.Debug("GPO DN: " + dn);
            var dsEntryUri = (string)dsContext.MakeLdapPath(dn);

            _log.Debug("Getting GPO properties: " + dsEntryUri);

            // A null user and password make the bind use the current thread identity, which here
            // is the impersonated domain account.
            var dsEntry = new DirectoryEntry(dsEntryUri, null, null, AuthenticationTypes.Secure);

            var gpoPath = (string)dsEntry.Properties["gPCFileSysPath"].Value;
            if (string.IsNullOrEmpty(gpoPath))
            {
                return null;
            }

            // Maps the UNC path stored on the object to a path reachable through the chosen DC.
            var sysvolPath = (string)dsContext.NormalizeDfsPath(gpoPath);
            // Takes the text between the leading backslashes and the next one:
            // \\corp.example\SysVol\... gives "corp.example".
            var domain = gpoPath.Substring(2, gpoPath.IndexOf('\\', 2) - 2);

            var gptiniPath = Path.Combine(sysvolPath, "gpt.ini");
            if (!File.Exists(gptiniPath))
            {
                _log.Warn("Not found " + sysvolPath + @"\GPT.ini");
                return null;
            }

            var gpoInfo = types.New("Microsoft.GroupPolicy.Reporting.GPOIdentifier", gpoIdentifier, domain);

            var objectTypeEnum = asm.GetType("Microsoft.GroupPolicy.Reporting.Security.ObjectType");
            var objectType = types.GetEnum(objectTypeEnum, "GPO");

            var sd = types.New("Microsoft.GroupPolicy.Reporting.Security.SecurityDescriptor", objectType, dsEntry, dcDnsName);

            gpo.Name = (string)dsEntry.Properties["displayName"].Value;
            gpo.Identifier = gpoInfo;
            gpo.CreatedTime = (DateTime)dsEntry.Properties["whenCreated"].Value;
            gpo.ModifiedTime = (DateTime)dsEntry.Properties["whenChanged"].Value;
            gpo.SecurityDescriptor = sd;
            gpo.FilterDataAvailable = true;

            // The directory's versionNumber uses the same packing as gpt.ini's Version, so the two
            // values are compared whole.
            var dsVersionNumber = (int)dsEntry.Properties["versionNumber"].Value;

            // Read from the first DC's sysvol path, before any switch below, so gpoSysvolVersion
            // always reflects that copy.
            var sysvolVersion = GetSysvolVersion(sysvolPath);
            _log.Debug($"GPO SysvolVersion={sysvolVersion}");
            _log.Debug($"GPO DSVersionNumber={dsVersionNumber}");

            // A mismatch means the DC's files and the directory object disagree. The originating
            // DC then becomes the file source, but only when one is given and it is a different
            // host.
            if (sysvolVersion != dsVersionNumber)
            {
                _log.Warn($"GPO SysvolVersion {sysvolVersion} is NOT equal dsVersionNumber {dsVersionNumber} ");

                if (!string.IsNullOrEmpty(originatingSourceDC) &&
                    !string.Equals(originatingSourceDC, dcDnsName, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Using OriginatingSourceDC " + originatingSourceDC);

                    // Only the server context and the file source change; the directory entry and
                    // both version numbers still come from the first DC.
                    dsContext = types.New("Microsoft.GroupPolicy.Reporting.ServerContext", originatingSourceDC);
                    sysvolPath = (string)dsContext.NormalizeDfsPath(gpoPath);
                }
            }

            // Bit 0 (value 1) disables the user half and bit 1 (value 2) disables the computer
            // half. For example, flags 2 gives a disabled Machine config and an enabled User
            // config.
            var flags = (int)dsEntry.Properties["flags"].Value;

            // Builds one half of the report, Machine or User, from the extension names, the local
            // file copies and the locally parsed extensions. The enum name doubles as the sysvol
            // subfolder, the attribute infix and the GPOScope value.
            object GetGPOConfig(ConfigKind config)
            {
                var configKind = config.ToString();
                // Gives gPCMachineExtensionNames or gPCUserExtensionNames.
                var propertyName = "gPC" + configKind + "ExtensionNames";

                // The set is case-insensitive because the checks below use mixed-case GUID
                // strings.
                var extensions = ExtensionList(dsEntry, propertyName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Local copies mirror the remote layout: <sysvol>\Machine\registry.pol lands at
                // <temp>\Machine\registry.pol.
                var localGpoPath = localSysVolPath;
                var remoteGpoPath = Path.Combine(sysvolPath, configKind);
                var localGpoConfigPath = Path.Combine(localGpoPath, configKind);
                var filesRelativePath = GetExtensionFiles(extensions.ToArray()).ToArray();
                var localFilePaths = CopyFilesToLocal(remoteGpoPath, localGpoConfigPath, filesRelativePath);

                // Need to patch all filesRelativePath SID from remote to calculated Domain SID
                PatchLocalFiles(localFilePaths, domainSid);

                var gpoScopeEnum = asm.GetType("Microsoft.GroupPolicy.Reporting.GPOScope");
                var gpoScope = types.GetEnum(gpoScopeEnum, configKind);

                // The context points at the local folder, so the library reads the copied and
                // SID-patched files instead of sysvol. NewInternal reaches the library's
                // non-public constructor.
                var gpoConfigContext = types.NewInternal("Microsoft.GroupPolicy.Reporting.GPOContext", dsContext,
                    "CN=" + configKind + "," + dn,
                    localGpoConfigPath, gpo, gpoScope, dcDnsName, globalPdLocation, true
                );

                var exts = new List<GPOExtensionData>();
                var excludedWmiTypes = new List<string>();

                // Each extension handled by a local parser is removed from the set, so the library
                // is not also asked to parse it. The names given here match ExtensionMap.
                if (extensions.Contains("{F3CCC681-B74C-4060-9F26-CD84525DCA2A}"))
                {
                    extensions.Remove("{F3CCC681-B74C-4060-9F26-CD84525DCA2A}");
                    var extSettings = new AuditSettings();
                    extSettings.Initialize(gpoConfigContext, _log);

                    var wmiData = new GPOExtensionData
                    {
                        Extension = extSettings,
                        Name = "Advanced Audit Configuration"
                    };
                    exts.Add(wmiData);
                }

                if (extensions.Contains("{B587E2B1-4D59-4e7e-AED9-22B9DF11D053}"))
                {
                    extensions.Remove("{B587E2B1-4D59-4e7e-AED9-22B9DF11D053}");
                    var extSettings = new Dot3SvcSettings();
                    extSettings.Initialize(gpoConfigContext, _log);

                    var wmiData = new GPOExtensionData
                    {
                        Extension = extSettings,
                        Name = "LanSvc Networks"
                    };
                    exts.Add(wmiData);
                }

                if (extensions.Contains("{0ACDD40C-75AC-47AB-BAA0-BF6DE7E7FE63}"))
                {
                    extensions.Remove("{0ACDD40C-75AC-47AB-BAA0-BF6DE7E7FE63}");
                    var extSettings = new WLanSvcSettings();
                    extSettings.Initialize(gpoConfigContext, _log);

                    var wmiData = new GPOExtensionData
                    {
                        Extension = extSettings,
                        Name = "WLanSvc Networks"
                    };
                    exts.Add(wmiData);
                }

                // This GUID stays in the set, so the library still builds its own firewall entry.
                // That entry is stripped from ExtensionData below and the local one is added
                // instead.
                if (extensions.Contains("{35378EAC-683F-11D2-A89A-00C04FBBCFA2}"))
                {
                    var extSettings = new WindowsFirewallSettings();
                    extSettings.Initialize(gpoConfigContext, _log);

                    var wmiData = new GPOExtensionData
                    {
                        Extension = extSettings,
                        Name = "Windows Firewall"
                    };
                    exts.Add(wmiData);

                    // NB! DirectPolicySetting property is NOT supported
                    excludedWmiTypes.Add("Microsoft.GroupPolicy.Reporting.Extensions.WindowsFirewall.WindowsFirewallSettings");
                }

                if (extensions.Contains("{42B5FAAE-6536-11D2-AE5A-0000F87571E3}"))
                {
                    extensions.Remove("{42B5FAAE-6536-11D2-AE5A-0000F87571E3}");
                    var extSettings = new ScriptSettings();
                    extSettings.Initialize(gpoConfigContext, _log);

                    var wmiData = new GPOExtensionData
                    {
                        Extension = extSettings,
                        Name = "Scripts"
                    };
                    exts.Add(wmiData);
                }

                // Splits the packed versions: 0x00030005 gives 5 for Machine and 3 for User.
                var gpoUserVersion = config == ConfigKind.Machine ? (ushort)(dsVersionNumber & 0xFFFF) : (ushort)(dsVersionNumber >> 16);
                var gpoSysvolVersion = config == ConfigKind.Machine ? (ushort)(sysvolVersion & 0xFFFF) : (ushort)(sysvolVersion >> 16);
                var gpoIsEnabled = config == ConfigKind.Machine ? (flags & (1 << 1)) == 0 : (flags & 1) == 0;

                // The library builds extension data only for the GUIDs still left in the set.
                var gpoConfig = types.New("Microsoft.GroupPolicy.Reporting.GPOUserOrComputerConfig",
                    extensions.ToArray(), // all remaining extensions not parsed (not supported?)
                    gpoConfigContext, gpoUserVersion, gpoSysvolVersion, gpoIsEnabled);

                // objects is a lazy view over list. Each FirstOrDefault finishes before Remove
                // runs, so the list is not changed mid-enumeration; only the first entry of each
                // excluded type is removed.
                var list = gpoConfig.ExtensionData as ArrayList;
                var objects = list.OfType<object>();
                foreach (var excludedTypeName in excludedWmiTypes)
                {
                    var hasExcludedType = objects.FirstOrDefault((dynamic a) => a.Extension != null &&
                        a.Extension.GetType().FullName == excludedTypeName);
                    if (hasExcludedType != null)
                    {
                        list.Remove(hasExcludedType);
                    }
                }

                // Locally parsed extensions are appended after the library's own entries, once the
                // exclusions are done.
                foreach (var ext in exts)
                {
                    gpoConfig.ExtensionData.Add(ext);
                }

                return gpoConfig;
            }

            // Machine runs before User; both write under the same scratch folder, each in its own
            // subfolder.
            var machineConfig = GetGPOConfig(ConfigKind.Machine);
            var userConfig = GetGPOConfig(ConfigKind.User);

            gpo.GetType().GetProperty("Computer").SetValue(gpo, machineConfig);
            gpo.GetType().GetProperty("User").SetValue(gpo, userConfig);

            // Collected only after both halves are attached, since GetErrors reads both Computer
            // and User.
            errorDetails = GetErrors(gpo);

            return gpo;
        }

        /// <summary>
        /// Flattens each extension's Error collection from both halves into "Description. Details"
        /// strings. Union drops repeats, so an identical error in Computer and User appears once.
        /// </summary>
        private string[] GetErrors(object gpo)
        {
            dynamic report = gpo;

            var xmlErrors = (report.Computer.ExtensionData as IEnumerable)
                ?.OfType<object>()
                .Where((dynamic a) => a.Error != null)
                .SelectMany((dynamic a) => (a.Error as IEnumerable).OfType<object>())
                .Select((dynamic e) => $"{e.Description}. {e.Details}");

            var xmlErrorsUser = (report.User.ExtensionData as IEnumerable)
                ?.OfType<object>()
                .Where((dynamic a) => a.Error != null)
                .SelectMany((dynamic a) => (a.Error as IEnumerable).OfType<object>())
                .Select((dynamic e) => $"{e.Description}. {e.Details}");

            return xmlErrors.Union(xmlErrorsUser).ToArray();
        }

        /// <summary>
        /// Turns a stored extension-names value into display names, one per bracketed group taken
        /// from its first GUID. GUIDs missing from ExtensionMap are returned as they are, and
        /// entries containing the empty GUID are skipped.
        /// </summary>
        public IEnumerable<string> GetGPOExtensionNames(string guids)
        {
            return ParseGPOExtensionGuids(guids)
                .Where(a => !a.Contains(Guid.Empty.ToString()))
                .Select(guid => ExtensionMap.TryGetValue(guid, out string value) ? value : guid);
        }

        /// <summary>
        /// Returns the full text of each bracketed group, uppercased, including the brackets and
        /// the later GUIDs, rather than just its first GUID. Null or empty input yields nothing.
        /// </summary>
        public IEnumerable<string> GetGPOExtensionGuids(string values)
        {
            if (string.IsNullOrEmpty(values))
            {
            }
            else
            {
                var guids = ExtentionParser.Matches(values);
                foreach (Match match in guids)
                {
                    yield return match.Groups[0].Value.ToUpper(CultureInfo.InvariantCulture);
                }
            }
        }

    /// <summary>
    /// One parsed gPLink entry. Order is 1-based, with 1 for the last entry in the string. The
    /// display name, id and object path stay null when the lookup fails.
    /// </summary>
    internal class GpoLinkParseResult
    {
        internal string PolicyName { get; set; }

        internal string PolicyDisplayName { get; set; }

        internal string PolicyDN { get; set; }

        internal string PolicyId { get; set; }

        internal string PolicyObjectPath { get; set; }

        internal int Flags { get; set; }

        internal int Order { get; set; }
    }
        /// <summary>
        /// Converts a gPLink value into link models sorted by Order. Unresolved policies fall back
        /// to the braced GUID from the DN for id and name, and to the "undefined" path that
        /// GetNativeGpoLinksAsync recognises.
        /// </summary>
        public async Task<IEnumerable<gpoLink>> GetGpoLinksAsync(string gpLink, string domainId)
        {
            var results = new List<gpoLink>();
            var links = await ParseGpLinksAsync(gpLink, domainId);
            foreach (var item in links)
            {
                var gpo = new activeDirectoryLink
                {
                    id = item.PolicyId ?? item.PolicyName,
                    objectName = item.PolicyDisplayName ?? item.PolicyName,
                    objectPath = item.PolicyObjectPath ?? "undefined",
                    linkType = "microsoft.ad.groupPolicyContainer"
                };
                // Each GpoLinkEnum bit is tested on its own, so a value with both bits set is both
                // disabled and enforced.
                var isLinkDisabled = (item.Flags & (int)GpoLinkEnum.LINKDISABLED) == (int)GpoLinkEnum.LINKDISABLED;
                var isLinkForced = (item.Flags & (int)GpoLinkEnum.LINKENFORCED) == (int)GpoLinkEnum.LINKENFORCED;
                results.Add(new gpoLink
                {
                    order = item.Order,
                    enabled = !isLinkDisabled,
                    enforced = isLinkForced,
                    gpo = gpo,
                    gpoDistinguishedName = item.PolicyDN
                });
            }
            return results.OrderBy(a => a.order);
        }
        public async Task<string> GetNativeGpoLinksAsync(IEnumerable<gpoLink> gpoLinks)
        {
            if (gpoLinks == null || !gpoLinks.Any())
            {
                return null; // MS AD authorative way to reset inheritance
            }

            var result = new List<string>();
            var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // BUG #15995 ORDER
            foreach (var gpoLink in gpoLinks.OrderByDescending(a => a.order))
            {
                // The stored DN is used first. The entity is fetched to recover the DN only when
                // that DN is empty and the link has a real object path.
                var dn = gpoLink.gpoDistinguishedName;
                if (dn.IsEmpty() && gpoLink.gpo != null && !gpoLink.gpo.objectPath.IsEmpty() && !gpoLink.gpo.objectPath.Is("undefined"))
                {
                    var entity = await _requestService.TryGetAsync(gpoLink.gpo.objectPath, new[] { "distinguishedName" });
                    dn = entity?.Get<string>("distinguishedName");
                }

                // A link whose DN stays unknown is logged and left out, and the rest of the value
                // is still built.
                if (dn.IsEmpty())
                {
                    _log.Error($"Unable to determine GPO object {gpoLink.gpo}");
                    continue;
                }

                // Flags are rebuilt from the model's two booleans, so no other bits from the
                // original entry are carried over.
                int linkFlags = 0;
                if (!gpoLink.enabled)
                {
                    linkFlags |= (int)GpoLinkEnum.LINKDISABLED;
                }
                if (gpoLink.enforced)
                {
                    linkFlags |= (int)GpoLinkEnum.LINKENFORCED;
                }

                // BUG #15710, #16047 - prevent duplicates, gpLink fails to set with duplicate entries..
                if (!collected.Add(dn))
                {
                    // The DN set is case-insensitive. The first link seen, which has the highest
                    // order, is kept and later ones are dropped.
                    _log.Error($"Duplicate GPO object link {dn} {gpoLink.gpo}");
                    continue;
                }

                result.Add($"[LDAP://{dn};{linkFlags}]");
            }

            // Entries are joined with no separator, matching the stored gPLink form.
            return string.Concat(result);
        }

        /// <summary>
        /// Matches one gPLink entry: "dn" is the whole policy DN, group 1 the braced GUID, group 2
        /// the domain part up to ';' or ']', and group 3 a single flag digit. Matching is
        /// case-insensitive and allows spaces around tokens; entries of any other shape are
        /// ignored.
        /// </summary>
        private static Regex LinksParser = new(@"\[\s*LDAP\s*://(?<dn>CN=(?<1>{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}})\s*,\s*CN=Policies\s*,\s*CN=System,\s*(?<2>[^];]*));(?<3>\d)\]",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses the gPLink entries, then resolves each policy's display name, objectGuid and
        /// service path. A policy that cannot be resolved keeps only its GUID, DN, flags and order.
        /// </summary>
        private async Task<IEnumerable<GpoLinkParseResult>> ParseGpLinksAsync(string gpLink, string domainId)
        {
            var results = new List<GpoLinkParseResult>();
            var index = 1;
            var domain = await _domainManager.GetByIdAsync(domainId);

            // Group Policy app takes the last matched GPO and applies it the last
            foreach (var match in LinksParser.Matches(gpLink).Reverse())
            {
                // Group 3 is a single digit, so the parse succeeds and the raw flag value is kept.
                int.TryParse(match.Groups[3].Value.ToString(), out int flags);
                var item = new GpoLinkParseResult
                {
                    PolicyName = match.Groups[1].Value,
                    PolicyDN = match.Groups["dn"].Value,
                    Flags = flags,
                    Order = index++
                };
                results.Add(item);
            }

            // Lookup all DNS in target domain..
            var dns = results.Select(a => a.PolicyDN);
            // One batch lookup in the requested domain covers every DN. Links into other domains
            // miss here and are retried one by one below.
            var searchResult = await _lookupService.LookupDnsAsync(dns, domain, new[] {
                "objectGuid",
                "displayName"
            });

            foreach (var gpLinkItem in results)
            {
                // The partition lookup runs for every item, since it also decides how the object
                // path is built.
                var partition = await _partitionLookup.GetByObjectDnAsync(gpLinkItem.PolicyDN);
                var searchItem = searchResult
                    .FirstOrDefault(a => gpLinkItem.PolicyDN.Is(a.Key)).Value;
                // Falls back to the owning domain only for DNs in a different naming context.
                // Lookup errors there are logged and the item stays unresolved.
                if (searchItem == null && partition != null && !partition.ContextName.Is(domain.DistinguishedName))
                {
                    try
                    {
                        var policyDomain = await _domainManager.GetByIdAsync(partition.ContextId);
                        searchItem = await _lookupService.LookupDnAsync(gpLinkItem.PolicyDN, policyDomain,
                                new[] { "objectGuid", "displayName" });
                    }
                    catch (Exception e)
                    {
                        // Silently fail / not found -> log only
                        _log.Warn("GPO: failed to lookup"+ gpLinkItem.PolicyDN+" ",e);
                    }
                }

                if (searchItem != null)
                {
                    gpLinkItem.PolicyDisplayName = searchItem.Attributes.GetStringValue("displayName");
                    gpLinkItem.PolicyId = searchItem.Attributes.GetGuidValue("objectGuid").ToString();
                    if (partition != null)
                    {
                        // Policies with a known partition get a path carrying that partition's
                        // forest and context id; otherwise the requested domain's path is the
                        // base.
                        gpLinkItem.PolicyObjectPath =
                            Provider.Contracts.GraphPath.BuildAdEntity(partition.ForestName, partition.ContextId, "directoryObjects",
                                gpLinkItem.PolicyId, "microsoft.ad.groupPolicyContainer");
                    }
                    else
                    {
                        gpLinkItem.PolicyObjectPath =
                            Provider.Contracts.GraphPath.Build(domain.ObjectPath, "directoryObjects",
                                gpLinkItem.PolicyId, "microsoft.ad.groupPolicyContainer");
                    }
                }
                else
                {
                    _log.Warn("GPO: unable to find linked policy "+ gpLinkItem.PolicyDN);
                }
            }

            return results;
        }


        /// <summary>
        /// Matches "[domain;{guid};flags]"; group "w" captures the braced WMI filter GUID.
        /// </summary>
        private static Regex WQLFilterParser = new(@"\[(?<d>[^;]+);(?<w>{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}});(?<f>\d+)\]",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Resolves the first filter entry to a link model. Returns null when the value has no
        /// entry. Returns a placeholder with the GUID as id and name and an "undefined" path when
        /// the filter object is not found.
        /// </summary>
        public async Task<softLink> GetWQLFilterLinkAsync(string gPCWQLFilter, string domainId)
        {
            var match = WQLFilterParser.Match(gPCWQLFilter);
            if (match.Success)
            {
                var wmiFilterGuid = match.Groups["w"].Value;
                var domain = await _domainManager.GetByIdAsync(domainId);
                // The filter DN is built under the requested domain's root, whatever domain the
                // entry itself names.
                var wmiFilterDn = "CN=" + wmiFilterGuid + ",CN=SOM,CN=WMIPolicy,CN=System," + domain.DistinguishedName;
                var searchResult = await _lookupService.LookupDnAsync(wmiFilterDn, domain, new[] { "objectGuid", "msWMI-Name" });
                if (searchResult == null)
                {
                    return new softLink
                    {
                        id = wmiFilterGuid.ToString(),
                        objectName = wmiFilterGuid.ToString(),
                        objectPath = "undefined",
                        linkType = "microsoft.ad.directoryObject"
                    };
                }
                var objectGuid = searchResult.Attributes.GetGuidValue("objectGuid");
                var msWmiName = searchResult.Attributes.GetStringValue("msWMI-Name");
                return new softLink
                {
                    id = objectGuid.ToString(),
                    objectName = msWmiName,
                    objectPath = Provider.Contracts.GraphPath.Build(domain.ObjectPath, "directoryObjects",
                        objectGuid.ToString(), "microsoft.ad.msWMI_Som"),
                    linkType = "microsoft.ad.directoryObject"
                };
            }

            return null;
        }

        /// <summary>
        /// Writes the length-prefixed form that GetWmiFilters reads: the query count, then for each
        /// query three lengths and three strings, each followed by ';'. For example, one query
        /// ("WQL", "root\CIMv2", "SELECT * FROM X") gives "1;3;10;15;WQL;root\CIMv2;SELECT * FROM
        /// X;".
        /// </summary>
        public string GetNativeWmiFilters(IEnumerable<gpoWmiQuery> queries)
        {
            if (queries == null || !queries.Any())
            {
                return null;
            }

            // The lengths let a string contain ';' itself, since the reader takes exactly that
            // many characters.
            var filters = queries.Select(q =>
                $"{q.queryType.Length};{q.@namespace.Length};{q.query.Length};{q.queryType};{q.@namespace};{q.query};");
            // filters is a lazy query, so Count and Concat each evaluate it.
            return $"{filters.Count()};{string.Concat(filters)}";
        }

        /// <summary>
        /// Lazy parser for that format; nothing is read until enumeration starts. On the example,
        /// NextInt gives 1, then 3, 10 and 15, and GetString takes "WQL", "root\CIMv2" and the
        /// 15-character query, stepping over the ';' after each.
        /// </summary>
        public IEnumerable<gpoWmiQuery> GetWmiFilters(string wmiFilter)
        {
            int position = 0;

            // Reads the digits from position up to the next ';' and moves position past that
            // separator.
            int NextInt()
            {
                var index = wmiFilter.IndexOf(";", position);
                var value = Convert.ToInt32(wmiFilter.Substring(position, index - position));
                position = index + 1;
                return value;
            }

            // (4) Get a string from a fixed length
            string GetString(int length)
            {
                // Once position is past the end of the text, the field comes back null.
                if (position >= wmiFilter.Length)
                {
                    return null;
                }
                var result = wmiFilter.Substring(position, length);
                position = position + length;
                // One ';' is skipped only when it is present, so the separator after a string is
                // optional.
                if (wmiFilter[position] == ';')
                    position++;
                return result;
            };

            // The leading count sets how many queries are yielded; a count of 0 yields none.
            var segments = NextInt();
            while (segments-- > 0)
            {
                var queryTypeLength = NextInt();
                var namespaceLength = NextInt();
                var queryLength = NextInt();
                var queryType = GetString(queryTypeLength);
                var ns = GetString(namespaceLength);
                var query = GetString(queryLength);
                yield return new gpoWmiQuery
                {
                    queryType = queryType,
                    @namespace = ns,
                    query = query
                };
            }
        }

        /// <summary>
        /// A null entry or a missing attribute gives an empty list, so a half without extensions
        /// still gets a config with no extension files.
        /// </summary>
        private static IEnumerable<string> ExtensionList(DirectoryEntry dsEntry, string propertyName)
        {
            if (dsEntry != null)
            {
                var value = dsEntry.Properties[propertyName];
                if (value?.Value != null)
                {
                    return ParseGPOExtensionGuids((string)value.Value);
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Yields the first GUID of each bracketed group, uppercased; later GUIDs in the same group
        /// are ignored.
        /// </summary>
        private static IEnumerable<string> ParseGPOExtensionGuids(string values)
        {
            var guids = ExtentionParser.Matches(values);
            foreach (Match match in guids)
            {
                yield return match.Groups[1].Value.ToUpper(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Group 1 is the first braced GUID in a group and group 2 the rest of the group up to ']'.
        /// \w accepts any word character, not only hex digits.
        /// </summary>
        private static Regex ExtentionParser = new(@"\[(?<1>\{\w{8}-\w{4}-\w{4}-\w{4}-\w{12}\})(?<2>[^]]*)\]");

        /// <summary>
        /// Files to copy for each extension GUID, relative to the Machine or User folder; keys are
        /// case-insensitive. A wildcard name copies every match in its folder, and "..\adm\*.adm"
        /// reaches the adm folder beside Machine and User.
        /// </summary>
        static readonly Dictionary<string, string[]> ExtensionFiles =
            new(StringComparer.OrdinalIgnoreCase) {
            {
                "{827D319E-6EAC-11D2-A4EA-00C04F79F83A}",
                new[] { @"microsoft\windows nt\secedit\gpttmpl.inf" } // Security
            },

            {
                "{42B5FAAE-6536-11D2-AE5A-0000F87571E3}", // Scripts
                new[] {
                    @"scripts\scripts.ini",
                    @"scripts\PSScripts.ini",

                    @"Scripts\Startup\*.*",
                    @"Scripts\Shutdown\*.*",
                    @"Scripts\Logon\*.*",
                    @"Scripts\Logoff\*.*"
                }
            },

            {
                "{35378EAC-683F-11D2-A89A-00C04FBBCFA2}", // Registry
                new[] {
                    "registry.pol",
                    @"Comment.cmtx",
                    @"..\adm\*.adm"
                }
            },

            {
                "{3060E8D0-7020-11D2-842D-00C04FA372D4}", // Remote Installation
                new[] { @"Microsoft\RemoteInstall\oscfilter.ini" }
            },

            {
                "{B1BE8D72-6EAC-11D2-A4EA-00C04F79F83A}", // Public Key
                new[] { "registry.pol" }
            },

            {
                // IE Maintenance
                "{A2E30F80-D7DE-11D2-BBDE-00C04F86AE3B}",
                new[] { @"Microsoft\ieak\install.ins" }
            },

            {
                // Network Access Protection
                "{A1BC4ECB-66B2-44E8-9915-BE02E84438BA}",
                new[] { "registry.pol" }
            },


            {
                // QoS Packet Scheduler
                "{FB2CA36D-0B40-4307-821B-A13B252DE56C}",
                new[] { "registry.pol" }
            },


            {
                "{F3CCC681-B74C-4060-9F26-CD84525DCA2A}", // Auditing
                new[] { @"Microsoft\Windows NT\Audit\audit.csv" }
            },

            {
                "{16BE69FA-4209-4250-88CB-716CF41954E0}", // Central Access Policy
                new[] { @"Microsoft\Windows NT\CAP\cap.inf" }
            },

            // Preferences
            {
                "{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}", // Power Options
                new[] { @"Preferences\PowerOptions\PowerOptions.xml" }
            },
            {
                "{0E28E245-9368-4853-AD84-6DA3BA35BB75}", // Environment Variables
                new[] { @"Preferences\EnvironmentVariables\EnvironmentVariables.xml" }
            },
            {
                "{6232C319-91AC-4931-9385-E70C2B099F0E}", // Folders
                new[] { @"Preferences\Folders\Folders.xml" }
            },
            {
                "{5794DAFD-BE60-433f-88A2-1A31939AC01F}", // Drives
                new[] { @"Preferences\Drives\drives.xml" }
            },
            {
                "{7150F9BF-48AD-4da4-A49C-29EF4A8369BA}", // Files
                new[] { @"Preferences\Files\files.xml" }
            },
            {
                "{C418DD9D-0D14-4efb-8FBF-CFE535C8FAC7}", // Shortcuts
                new[] { @"Preferences\Shortcuts\Shortcuts.xml" }
            },
            {
                "{728EE579-943C-4519-9EF7-AB56765798ED}", // Data Sources
                new[] { @"Preferences\DataSources\DataSources.xml" }
            },
            {
                "{74EE6C03-5363-4554-B161-627540339CAB}", // INI Files
                new[] { @"Preferences\IniFiles\IniFiles.xml" }
            },
            {
                "{1A6364EB-776B-4120-ADE1-B63A406A76B5}", // Devices
                new[] { @"Preferences\Devices\Devices.xml" }
            },
            {
                "{91FBB303-0CD5-4055-BF42-E512A681B325}", // Services
                new[] { @"Preferences\Services\Services.xml" }
            },
            {
                "{6A4C88C6-C502-4f74-8F60-2CB23EDC24E2}", // Network Shares
                new[] { @"Preferences\NetworkShares\NetworkShares.xml" }
            },
            {
                "{AADCED64-746C-4633-A97C-D61349046527}", // Scheduled Task
                new[] { @"Preferences\ScheduledTasks\ScheduledTasks.xml" }
            },
            {
                "{BC75B1ED-5833-4858-9BB8-CBF0B166DF9D}", // Printers
                new[] { @"Preferences\Printers\Printers.xml" }
            },
            {
                "{A3F3E39B-5D83-4940-B954-28315B82F0A8}", // Folder Options
                new[] { @"Preferences\FolderOptions\FolderOptions.xml" }
            },
            {
                "{3A0DBA37-F8B2-4356-83DE-3E90BD5C261F}", // Network Options
                new[] { @"Preferences\NetworkOptions\NetworkOptions.xml" }
            },
            {
                "{17D89FEC-5C44-4972-B12D-241CAEF74509}", // Local Users and Groups
                new[] { @"Preferences\Groups\Groups.xml" }
            },
            {
                "{E5094040-C46C-4115-B030-04FB2E545B00}", // Regional Options
                new[] { @"Preferences\RegionalOptions\RegionalOptions.xml" }
            },
            {
                "{E4F48E54-F38D-4884-BFB9-D4D2E5729C18}", // Start Menu
                new[] { @"Preferences\StartMenuTaskbar\StartMenuTaskbar.xml" }
            },
            {
                "{B087BE9D-ED37-454f-AF9C-04291E351182}", // Windows Registry
                new[] { @"Preferences\Registry\Registry.xml" }
            },
            {
                "{E47248BA-94CC-49c4-BBB5-9EB7F05183D0}", // Internet Settings
                new[] { @"Preferences\InternetSettings\InternetSettings.xml" }
            },
        };


        /// <summary>
        /// Display names used by GetGPOExtensionNames, looked up case-insensitively. Some GUIDs
        /// here have no entry in ExtensionFiles, and those copy no files.
        /// </summary>
        static Dictionary<string, string> ExtensionMap = new(StringComparer.OrdinalIgnoreCase) {
            { "{827D319E-6EAC-11D2-A4EA-00C04F79F83A}", "Security"},
            { "{42B5FAAE-6536-11D2-AE5A-0000F87571E3}", "Scripts"},
            { "{35378EAC-683F-11D2-A89A-00C04FBBCFA2}", "Registry"},
            { "{3060E8D0-7020-11D2-842D-00C04FA372D4}", "Remote Installation"},
            { "{B1BE8D72-6EAC-11D2-A4EA-00C04F79F83A}", "Public Key"},
            { "{A2E30F80-D7DE-11D2-BBDE-00C04F86AE3B}", "Internet Explorer Maintenance"},
            { "{A1BC4ECB-66B2-44E8-9915-BE02E84438BA}", "Network Access Protection Client Management"},
            { "{FB2CA36D-0B40-4307-821B-A13B252DE56C}", "Policy-based QoS"},
            { "{F3CCC681-B74C-4060-9F26-CD84525DCA2A}", "Advanced Audit Configuration"},
            { "{16BE69FA-4209-4250-88CB-716CF41954E0}", "Central Access Policy"},
            { "{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}", "Power Options"},
            { "{0E28E245-9368-4853-AD84-6DA3BA35BB75}", "Environment Variables"},
            { "{6232C319-91AC-4931-9385-E70C2B099F0E}", "Folders"},
            { "{5794DAFD-BE60-433f-88A2-1A31939AC01F}", "Drive Maps"},
            { "{7150F9BF-48AD-4da4-A49C-29EF4A8369BA}", "Files"},
            { "{C418DD9D-0D14-4efb-8FBF-CFE535C8FAC7}", "Shortcuts"},
            { "{728EE579-943C-4519-9EF7-AB56765798ED}", "Data Sources"},
            { "{74EE6C03-5363-4554-B161-627540339CAB}", "Ini Files"},
            { "{1A6364EB-776B-4120-ADE1-B63A406A76B5}", "Devices"},
            { "{91FBB303-0CD5-4055-BF42-E512A681B325}", "Services"},
            { "{6A4C88C6-C502-4f74-8F60-2CB23EDC24E2}", "Network Shares"},
            { "{AADCED64-746C-4633-A97C-D61349046527}", "Scheduled Tasks"},
            { "{BC75B1ED-5833-4858-9BB8-CBF0B166DF9D}", "Printers"},
            { "{A3F3E39B-5D83-4940-B954-28315B82F0A8}", "Folder Options"},
            { "{3A0DBA37-F8B2-4356-83DE-3E90BD5C261F}", "Network Options"},
            { "{17D89FEC-5C44-4972-B12D-241CAEF74509}", "Local Users and Groups"},
            { "{E5094040-C46C-4115-B030-04FB2E545B00}", "Regional Options"},
            { "{E4F48E54-F38D-4884-BFB9-D4D2E5729C18}", "Start Menu"},
            { "{B087BE9D-ED37-454f-AF9C-04291E351182}", "Windows Registry"},
            { "{E47248BA-94CC-49c4-BBB5-9EB7F05183D0}", "Internet Options"},
            { "{F4D8C39A-F43D-42B4-9BDF-4E48D3044BA1}", "Name Resolution Policy"},
            { "{E437BC1C-AA7D-11D2-A382-00C04F991E27}", "IP security"},
            { "{0ACDD40C-75AC-47AB-BAA0-BF6DE7E7FE63}", "WLanSvc Networks"},
            { "{8A28E2C5-8D06-49A4-A08C-632DAA493E17}", "Deployed Printer Connections Policy"},
            { "{B587E2B1-4D59-4e7e-AED9-22B9DF11D053}", "LanSvc Networks"},
        };


        /// <summary>
        /// Unknown GUIDs are skipped, and a path shared by several extensions, such as
        /// registry.pol, is kept once.
        /// </summary>
        public IEnumerable<string> GetExtensionFiles(params string[] extentions)
        {
            return extentions
                .Where(ExtensionFiles.ContainsKey)
                .SelectMany(a => ExtensionFiles[a])
                .Distinct().ToArray();
        }

        /// <summary>
        /// Reads the whole file to choose between UTF-16 and the system default code page, then
        /// reopens it with that encoding; a byte order mark still overrides the choice. Throws for
        /// files larger than int.MaxValue bytes.
        /// </summary>
        private StreamReader GetFileReader(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > int.MaxValue)
                {
                    throw new IOException("File is too large.");
                }

                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.GetLength(0));

                var encoding = PlatformCalls.IsBufferUnicodeText(buffer) ? Encoding.Unicode : Encoding.Default;
                // The probe stream is disposed on return; the reader opens its own handle to the
                // file.
                return new StreamReader(fileName, encoding, detectEncodingFromByteOrderMarks: true);
            }
        }

        /// <summary>
        /// Rewrites SIDs in the copied .inf and .csv files through SddlPatcher so they refer to the
        /// given domain SID; other files are left as they were. The SID string must parse, or
        /// SecurityIdentifier throws before any file is touched.
        /// </summary>
        private void PatchLocalFiles(string[] files, string domainSidSDDL)
        {
            var replacementSid = new SecurityIdentifier(domainSidSDDL);

            // Patch remote to target
            foreach (var file in files.Where(a => a.EndsWith(".inf", StringComparison.OrdinalIgnoreCase) ||
                                                  a.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
            {
                // A fresh buffer for each file holds the patched text until the decision to write
                // it back.
                using var ms = new MemoryStream();
                var changed = false;

                using (var reader = GetFileReader(file))
                {
                    // The writer is never disposed, so every line is flushed to keep ms complete
                    // before it is copied.
                    var writer = new StreamWriter(ms, System.Text.Encoding.UTF8);

                    var line = reader.ReadLine();
                    while (line != null)
                    {
                        var patchedLine = SddlPatcher.ReplaceSid(line, replacementSid);
                        // A single changed line is enough to make the file be rewritten.
                        changed |= patchedLine != line;

                        writer.WriteLine(patchedLine);
                        writer.Flush();

                        line = reader.ReadLine();
                    }
                }

                // Unchanged files keep their original bytes and encoding. Changed files are
                // rewritten as UTF-8 with a byte order mark, since Encoding.UTF8 emits one.
                if (changed)
                {
                    // Write to original file
                    ms.Seek(0, SeekOrigin.Begin);
                    // FileMode.Create truncates the local copy before the patched bytes are
                    // written.
                    using var stream = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    ms.CopyTo(stream);
                    stream.Flush();
                }
            }
        }

        /// <summary>
        /// Copies each listed relative path from the remote folder to the same relative place
        /// locally and returns the local file paths. Entries whose remote folder does not exist are
        /// skipped without error.
        /// </summary>
        private string[] CopyFilesToLocal(string sourceSysVolPath, string targetLocalSysVolPath, string[] filesRelativePath)
        {
            var list = new List<string>();

            foreach (var relativePath in filesRelativePath)
            {
                var sourcePath = Path.Combine(sourceSysVolPath, relativePath);
                var targetPath = Path.Combine(targetLocalSysVolPath, relativePath);

                var sourceDirectory = Path.GetDirectoryName(sourcePath);

                if (Directory.Exists(sourceDirectory))
                {
                    var targetDirectory = Path.GetDirectoryName(targetPath);
                    Directory.CreateDirectory(targetDirectory);

                    // The file-name part may be a pattern such as *.*, so one entry can expand to
                    // many files.
                    var fileName = Path.GetFileName(sourcePath);

                    // Copy single file, or use filter for multiple
                    foreach (var file in Directory.GetFiles(sourceDirectory, fileName))
                    {
                        _log.Info("Copy " + file + " => " + targetDirectory);

                        // Copy local
                        var targetFilePath = Path.Combine(targetDirectory, Path.GetFileName(file));
                        // Overwrite replaces a file already copied to the same target, for example
                        // by an earlier pattern.
                        File.Copy(file, targetFilePath, overwrite: true);
                        list.Add(Path.Combine(targetDirectory, Path.GetFileName(file)));
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// The names double as the sysvol subfolder, the extension-name attribute infix and the
        /// GPOScope enum value, so each must keep its spelling.
        /// </summary>
        enum ConfigKind
        {
            Machine,
            User
        }
    }
}
