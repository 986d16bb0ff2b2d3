/*
 * Implements a PowerShell host that the policy manager uses to evaluate script conditions, check
 * installed module, package and product versions, read settings packed into encoded alternate-name
 * policy definitions, and return credentials for remote computers. SetHost must be called first,
 * because instance methods such as GetVersionCompatibilityCheck rely on the rule manager and
 * database manager it attaches. Credentials are cached in two steps: UpdatePasswordSessionCache
 * maps computer names to extension ids, SetExtensionPasswordVariable maps extension ids to
 * credentials, and GetCredentials follows both maps while raising a flag that
 * IsValidateSessionOnExpire reads and clears. The static helpers run scripts either on a
 * short-lived PowerShell instance they create and dispose, or on one the caller supplies. They
 * clear its command list before and after each script, and most of them log exceptions and fall
 * back to a default result instead of throwing.
 */
using Cyverex.CommonSuspendTransfer;
using Cyverex.Plugins.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Policies;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        #region Fields
        internal const string GuardianIdAttribute = "Id";
        internal const string GuardianOriginalIdAttribute = "OriginalId";

        /// <summary>
        /// Maps an extension id to the credential stored by SetExtensionPasswordVariable. Keys use
        /// the default case-sensitive string comparison, and a null credential can be stored.
        /// </summary>
        private readonly Dictionary<string, PSCredential> _mapPasswordCacheExtPwdVarNametoCred = new Dictionary<string, PSCredential>();
        /// <summary>
        /// Maps a computer name to the id of the extension that serves it, and is filled by
        /// UpdatePasswordSessionCache. GetCredentials looks up this map first and SessionServers
        /// lists its keys. Keys compare case-sensitively, so a target spelled with different casing
        /// is not found.
        /// </summary>
        private readonly Dictionary<string, string> _mapPasswordCacheCompNameToExt = new Dictionary<string, string>();

        private RuleManager _ruleManager;
        private DbManager _dbManager;
        private PowerShell _psHost;
        private Cyverex.PolicyManager.Licenses.LicenseCache _licenseCache;
        private char[] _splitCharTime = new char[] { '-' };
        private Action<string> _addFatalError;
        private PSObject _privateData;
        /// <summary>
        /// The field initializers capture the culture and UI culture of the thread that constructs
        /// the host, at the moment of construction.
        /// </summary>
        private CultureInfo originalCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
        private CultureInfo originalUICultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
        private InternalUiProxy _uiProxy;
        /// <summary>
        /// Script template used by HandleResultCollection. {0} becomes ToResult or ToError, and {1}
        /// is the result text, inserted verbatim as PowerShell script and not as a quoted string.
        /// </summary>
        private const string PutToResultCollectionCmd = "(AddToOutputCollections -{0} {1})";
        /// <summary>
        /// Two-level relative path template; formatting it with "A" and "B" gives Cyverex
        /// Software\A\B.
        /// </summary>
        private const string RelativePathFormat = @"Cyverex Software\{0}\{1}";

        public RunReplicationProcessAction RunReplicationProcessCommand;
        public CheckLicenseIntAction CheckLicenseIntCommand;
        public GetModulesAction GetModulesCommand;
        public GetADCacheAction GetADCacheCommand;
        public UpdateADCacheAction UpdateADCacheCommand;
        public Func<bool> IsO365InTrialMode;
        public GetSelfServiceHashAction GetSelfServiceHashCommand;
        public SetSelfServiceHashAction SetSelfServiceHashCommand;

        internal Func<Guid, List<string>, Dictionary<string, bool>> ValidateRgMembershipFunc;
        private const string AllAUMarker = "<-<All>->";
        private const char _spltChar = ',';
        private const int MaxTrialCount = 5;
        #endregion

        #region Ctor
        private readonly PSRunContext program;
        /// <summary>
        /// Each instance gets its own random HostId, which the credential and expiry trace lines
        /// print so that log entries from different hosts can be told apart. The credential-request
        /// flag starts cleared.
        /// </summary>
        public CPSHost(PSRunContext program)
        {
            this.program = program;
            this._uiProxy = new InternalUiProxy(this);
            this.CredentialWasRequested = false;
            this.HostId = Guid.NewGuid();
        }

        #endregion

        public Guid HostId { get; private set; }
        public bool CredentialWasRequested { get; set; }
        /// <summary>
        /// Read-and-reset of the flag that GetCredentials sets. It reports whether a credential was
        /// asked for since the previous call, so two calls in a row with no request between them
        /// return true and then false.
        /// </summary>
        public bool IsValidateSessionOnExpire()
        {
            bool ret = this.CredentialWasRequested;
            CredentialWasRequested = false;  // Always set back so reset back for next time
            PolicyManagerWindowsService.GetLog().Trace(string.Format("IsValidateSessionOnExpire>> HostId:{0}, Value:{1}", this.HostId, this.CredentialWasRequested));
            return ret;
        }

        #region Fields

        /// <summary>
        /// Attaches the PowerShell instance and collaborators that the instance methods use. When a
        /// RuleManager is given, its own DbManager replaces the dbManager argument, which is kept
        /// only when ruleManager is null. GetVersionCompatibilityCheck needs a RuleManager; without
        /// one the exception it raises is logged and that method returns null.
        /// </summary>
        public void SetHost(PowerShell psHost, RuleManager ruleManager, Action<string> addFatalError, DbManager dbManager = null)
        {
            _psHost = psHost;
            _addFatalError = addFatalError;
            if (ruleManager == null)
            {
                _dbManager = dbManager;
            }
            else
            {
                _ruleManager = ruleManager;
                _dbManager = ruleManager.DbManager;
            }
        }

        public bool IsChildPsSession { get; set; }

        #endregion

        #region Get PS Version
        /// <summary>
        /// Queries the major version of the default host on a new PowerShell instance and keeps it
        /// in the static _psVersion. Later calls return the stored value without running a script.
        /// A failed or empty query stores nothing, so the next call tries again, and it returns
        /// null until one succeeds.
        /// </summary>
        public static int? GetPSMajorVersion()
        {
            if (_psVersion.HasValue)
                return _psVersion;

            PowerShell psCmd = PowerShell.Create();
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion>>");
                psCmd.Commands.Clear();
                Collection<PSObject> results = psCmd.AddScript("(host).Version.Major").Invoke();
                psCmd.Commands.Clear();
                if (results != null)
                {
                    if (results.Count == 1)
                    {
                        // The cast expects the script to produce a boxed Int32; any other type
                        // throws, and the catch block leaves the version unknown.
                        _psVersion = (int)results[0].BaseObject;
                        PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion>> Version:{0}", !_psVersion.HasValue ? "<unknwown>" : _psVersion.ToString());
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion<<");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetPSMajorVersion]>>");
            }
            finally
            {
                psCmd.Dispose();
                psCmd = null;
            }
            return _psVersion;
        }

        /// <summary>
        /// Same query as GetPSMajorVersion, but it returns the full version text, such as a value
        /// with several dot-separated parts. It is not cached, and it returns an empty string when
        /// the script fails or does not yield exactly one result.
        /// </summary>
        public static string GetPSVersion()
        {
            string ret = string.Empty;
            PowerShell psCmd = PowerShell.Create();
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetPSVersion>>");
                psCmd.Commands.Clear();
                Collection<PSObject> results = psCmd.AddScript("(host).Version.ToString()").Invoke();
                psCmd.Commands.Clear();
                if (results != null)
                {
                    if (results.Count == 1)
                    {
                        ret = (string)results[0].BaseObject;
                        PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion>> Version: {0}", ret);
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion<<");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetPSVersion]>>");
            }
            finally
            {
                psCmd.Dispose();
                psCmd = null;
            }
            return ret;
        }

        /// <summary>
        /// Evaluates a PowerShell condition in a fresh instance, with each extension setting bound
        /// as a variable named by its Id. For example, a setting with Id UseX and value true makes
        /// "$UseX -eq $true" return true. The condition must yield exactly one Boolean; zero or
        /// several results give false, and a non-Boolean result makes the cast throw, which is
        /// caught and also gives false.
        /// </summary>
        public static bool CheckCondition(string condition, List<ExtSetVal> extSet)
        {
            bool ret = false;
            PowerShell psCmd = PowerShell.Create();
            try
            {
                foreach (var val in extSet)
                {
                    // Variables are set before the script is added so the condition can reference
                    // them. A later entry with the same Id overwrites an earlier one.
                    psCmd.Runspace.SessionStateProxy.SetVariable(val.Id, val.Val);
                }
                PolicyManagerWindowsService.GetLog().Trace("CheckCondition>>{0}", condition);
                psCmd.Commands.Clear();
                Collection<PSObject> results = psCmd.AddScript(condition).Invoke();
                psCmd.Commands.Clear();
                if (results != null)
                {
                    if (results.Count == 1)
                    {
                        ret = (bool)results[0].BaseObject;
                        PolicyManagerWindowsService.GetLog().Trace("CheckCondition>> Result: {0}", ret);
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetPSMajorVersion<<");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckCondition]>>");
            }
            finally
            {
                psCmd.Dispose();
                psCmd = null;
            }
            return ret;
        }

        /// <summary>
        /// A policy definition is either a Base64 string, or "A|~~~|B", where only part A is
        /// decoded here and part B is the generation text read by GetAltGenerationFromPolicy. A
        /// null definition, invalid Base64 or unparsable XML is logged and gives null, as does a
        /// policy whose CounterFormat is blank.
        /// </summary>
        public string GetAltCounterFromPolicy(string policyDef)
        {
            try
            {
                if (policyDef.Contains("|~~~|"))
                {
                    // Splitting "A|~~~|B" keeps "A". Any further separators only add parts that
                    // are ignored here.
                    policyDef = policyDef.Split(new string[] { "|~~~|" }, StringSplitOptions.None)[0];
                }
                // Part A is Base64 of UTF-8 XML that AlternateNamePolicy.FromXml turns into a
                // policy object. Convert.FromBase64String throws FormatException on bad input,
                // which the catch block turns into the fallback result.
                byte[] encodedDataAsBytes = Convert.FromBase64String(policyDef);
                UTF8Encoding encoding = new UTF8Encoding();

                var policy = Cyverex.PolicyManager.Common.Policies.AlternateNamePolicy.FromXml(encoding.GetString(encodedDataAsBytes));
                if (policy != null && !string.IsNullOrWhiteSpace(policy.CounterFormat))
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetAltCounterFromPolicy]: {0}", policy.CounterFormat);
                    return policy.CounterFormat;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetAltCounterFromPolicy]>>");
            }
            return null;
        }

        /// <summary>
        /// Decodes the definition the same way as GetAltCounterFromPolicy and returns the policy's
        /// PrefixValidation flag. Any decoding failure or a null policy also returns false, so the
        /// caller cannot tell a failure from a stored false.
        /// </summary>
        public bool GetResultPrefixValidationProperty(string policyDef)
        {
            try
            {
                if (policyDef.Contains("|~~~|"))
                {
                    policyDef = policyDef.Split(new string[] { "|~~~|" }, StringSplitOptions.None)[0];
                }
                byte[] encodedDataAsBytes = Convert.FromBase64String(policyDef);
                UTF8Encoding encoding = new UTF8Encoding();

                var policy = Cyverex.PolicyManager.Common.Policies.AlternateNamePolicy.FromXml(encoding.GetString(encodedDataAsBytes));
                if (policy != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetResultPrefixValidationProperty]: {0}", policy.PrefixValidation);
                    return policy.PrefixValidation;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetResultPrefixValidationProperty]>>");
            }
            return false;
        }

        /// <summary>
        /// Same decoding as GetResultPrefixValidationProperty, returning the IncludeContacts flag,
        /// with false on any failure.
        /// </summary>
        public bool GetResultIncludeContactsProperty(string policyDef)
        {
            try
            {
                if (policyDef.Contains("|~~~|"))
                {
                    policyDef = policyDef.Split(new string[] { "|~~~|" }, StringSplitOptions.None)[0];
                }
                byte[] encodedDataAsBytes = Convert.FromBase64String(policyDef);
                UTF8Encoding encoding = new UTF8Encoding();

                var policy = Cyverex.PolicyManager.Common.Policies.AlternateNamePolicy.FromXml(encoding.GetString(encodedDataAsBytes));
                if (policy != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetResultIncludeContactsProperty]: {0}", policy.IncludeContacts);
                    return policy.IncludeContacts;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetResultIncludeContactsProperty]>>");
            }
            return false;
        }

        /// <summary>
        /// Returns the policy's ConflictResolution as its numeric enum value in text, so a member
        /// whose underlying value is 2 comes back as "2". Returns null when decoding fails or the
        /// policy is null.
        /// </summary>
        public string GetAltConflictFromPolicy(string policyDef)
        {
            try
            {
                if (policyDef.Contains("|~~~|"))
                {
                    policyDef = policyDef.Split(new string[] { "|~~~|" }, StringSplitOptions.None)[0];
                }
                byte[] encodedDataAsBytes = Convert.FromBase64String(policyDef);
                UTF8Encoding encoding = new UTF8Encoding();

                var policy = Cyverex.PolicyManager.Common.Policies.AlternateNamePolicy.FromXml(encoding.GetString(encodedDataAsBytes));
                if (policy != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetAltConflictFromPolicy]: {0}", ((int)policy.ConflictResolution).ToString());
                    return ((int)policy.ConflictResolution).ToString();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetAltConflictFromPolicy]>>");
            }
            return null;
        }

        /// <summary>
        /// Returns the text after the first "|~~~|" separator without decoding it. "A|~~~|B|~~~|C"
        /// gives "B", while a definition without a separator, or one whose second part is blank,
        /// gives null.
        /// </summary>
        public string GetAltGenerationFromPolicy(string policyDef)
        {
            try
            {
                string att_gen = null;
                if (policyDef.Contains("|~~~|"))
                {
                    att_gen = policyDef.Split(new string[] { "|~~~|" }, StringSplitOptions.None)[1];
                }
                if (!string.IsNullOrWhiteSpace(att_gen))
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetAltGenerationFromPolicy]: {0}", att_gen);
                    return att_gen;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetAltConflictFromPolicy]>>");
            }
            return null;
        }

        /// <summary>
        /// Checks the system requirements of the Office365Ext extension and returns null when
        /// everything is present and new enough. Otherwise it returns a multi-line message listing
        /// missing components and then components with incompatible versions. Requirements are
        /// checked against MSI product info, Get-Module -ListAvailable and Get-Package, and the
        /// last two are batched by module name.
        /// </summary>
        public string GetVersionCompatibilityCheck()
        {
            string ret = null;
            List<string> incompatibleVersions = new List<string>();
            List<string> missingComponents = new List<string>();
            // For these modules the highest installed version must equal the required version
            // exactly, not merely reach it.
            List<string> exceptionList = new List<string> { "MicrosoftTeams", "Microsoft.Online.SharePoint.PowerShell", "Microsoft.SharePointOnline.CSOM" };
            try
            {
                List<PmExtension> infos = _ruleManager.GetModules();
                IDictionary<string, bool> extDisabledStatus = _ruleManager.DbManager.GetExtDisabledStatus();
                Dictionary<string, SystemRequirement> modulesToCheck = new Dictionary<string, SystemRequirement>();
                Dictionary<string, SystemRequirement> packagesToCheck = new Dictionary<string, SystemRequirement>();
                foreach (var info in infos)
                {
                    // An extension is skipped only when its id has an entry in the status map and
                    // that entry is false; ids without an entry are checked.
                    if (extDisabledStatus.ContainsKey(info.Id) && !extDisabledStatus[info.Id])
                        continue;

                    // Only the extension with id Office365Ext contributes requirements; every
                    // other module passes through without checks.
                    if (info.Id == "Office365Ext" && info.SystemRequirements != null && info.SystemRequirements.Count > 0)
                    {
                        foreach (var requirement in info.SystemRequirements)
                        {
                            if (requirement.RequirementType == RequirementTypeEnum.O365SdkVersion)
                            {
                                continue;
                            }
                            // A conditional requirement counts only when its condition, evaluated
                            // by CheckCondition with the extension's settings bound as variables,
                            // returns true. A condition that fails to run also counts as false and
                            // skips the requirement.
                            if (requirement.RequirementCategory == RequirementCategoryEnum.Conditional &&
                                 !string.IsNullOrWhiteSpace(requirement.Condition))
                            {
                                var fieldSettingsValues = _ruleManager.DbManager.GetExtSettings(info.Id);
                                if (!CPSHost.CheckCondition(requirement.Condition, fieldSettingsValues))
                                    continue;
                            }

                            if (requirement.RequirementType == RequirementTypeEnum.Msi)
                            {
                                string version;
                                string displayName;
                                if (ModulesVersion.GetProductInfo(requirement.MsiId, out version, out displayName))
                                {
                                    // Version comparison is numeric per part. With 1.2 installed
                                    // and MinVersion 1.10, component 10 is greater than 2, so the
                                    // requirement is reported as incompatible. A product not found
                                    // by GetProductInfo is reported as missing.
                                    Version v1 = new Version(version);
                                    Version v2 = new Version(requirement.MinVersion);
                                    if (v2.CompareTo(v1) > 0)
                                        incompatibleVersions.Add(requirement.DisplayName);
                                }
                                else
                                {
                                    missingComponents.Add(requirement.DisplayName);
                                }
                            }

                            if (requirement.RequirementType == RequirementTypeEnum.PoSh)
                            {
                                // Keyed by module name, so when two requirements name the same
                                // module, the later one replaces the earlier, and the module is
                                // queried once.
                                modulesToCheck[requirement.ModuleName] = requirement;
                            }

                            if (requirement.RequirementType == RequirementTypeEnum.PoShPkg)
                            {
                                packagesToCheck[requirement.ModuleName] = requirement;
                            }
                        }
                    }
                }
                if (modulesToCheck.Count > 0)
                {
                    var availableModules = GetRequiredModulesVersion(modulesToCheck.Values.Select(t => t.ModuleName).ToList());
                    foreach (var v in modulesToCheck.Values)
                    {
                        Version targetModuleVersion = new Version(v.MinVersion);
                        if (availableModules.ContainsKey(v.ModuleName))
                        {
                            var instVersions = availableModules[v.ModuleName];
                            if (instVersions.Count > 0)
                            {
                                // Picks the highest installed version. For example, with 4.0.0 and
                                // 5.1.0 installed it picks 5.1.0, which passes a normal MinVersion
                                // of 5.0.0 but fails for a module in the exception list, since
                                // 5.1.0 is not equal to 5.0.0.
                                Version rModuleVersion = new Version(instVersions.First());
                                foreach (var install in instVersions)
                                {
                                    Version vi = new Version(install);
                                    if (vi.CompareTo(rModuleVersion) > 0)
                                        rModuleVersion = vi;
                                }
                                if (exceptionList.Contains(v.ModuleName))
                                {
                                    if (rModuleVersion.CompareTo(targetModuleVersion) != 0)
                                        incompatibleVersions.Add(v.DisplayName);
                                }
                                else
                                {
                                    if (rModuleVersion.CompareTo(targetModuleVersion) < 0)
                                        incompatibleVersions.Add(v.DisplayName);
                                }
                            }
                        }
                        else
                        {
                            // Modules absent from the result had no Get-Module output at all, so
                            // they are reported as missing rather than incompatible.
                            missingComponents.Add(v.DisplayName);
                        }
                    }
                }
                //Packages
                if (packagesToCheck.Count > 0)
                {
                    // Same evaluation as the module block, but installed versions come from
                    // Get-Package, so a requirement counts as missing when Get-Package returns
                    // nothing for it.
                    var requiredPackages = GetRequiredPackagesVersion(packagesToCheck.Values.Select(t => t.ModuleName).ToList());
                    foreach (var v in packagesToCheck.Values)
                    {
                        Version targetModuleVersion = new Version(v.MinVersion);
                        if (requiredPackages.ContainsKey(v.ModuleName))
                        {
                            var instVersions = requiredPackages[v.ModuleName];
                            if (instVersions.Count > 0)
                            {
                                Version rModuleVersion = new Version(instVersions.First());
                                foreach (var install in instVersions)
                                {
                                    Version vi = new Version(install);
                                    if (vi.CompareTo(rModuleVersion) > 0)
                                        rModuleVersion = vi;
                                }
                                if (exceptionList.Contains(v.ModuleName))
                                {
                                    if (rModuleVersion.CompareTo(targetModuleVersion) != 0)
                                        incompatibleVersions.Add(v.DisplayName);
                                }
                                else
                                {
                                    if (rModuleVersion.CompareTo(targetModuleVersion) < 0)
                                        incompatibleVersions.Add(v.DisplayName);
                                }
                            }
                        }
                        else
                        {
                            missingComponents.Add(v.DisplayName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A version string that Version cannot parse throws and ends all remaining checks
                // here. The message is still built from whatever was collected before the failure.
                PolicyManagerWindowsService.GetLog().Trace(ex, "Validate required components");
            }
            StringBuilder sb = new StringBuilder();
            if (missingComponents.Count > 0)
            {
                sb.AppendLine("The following components are required:");
                foreach (var mc in missingComponents)
                {
                    sb.AppendLine(string.Format("\t{0}", mc));
                }
            }
            if (incompatibleVersions.Count > 0)
            {
                sb.AppendLine("Incompatible version of the required component detected for: ");
                foreach (var iv in incompatibleVersions)
                {
                    sb.AppendLine(string.Format("\t{0}", iv));
                }
            }
            // Null, rather than an empty string, signals that every checked requirement is
            // satisfied.
            if (missingComponents.Count > 0 || incompatibleVersions.Count > 0)
            {
                ret = sb.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Runs Get-Module -ListAvailable once per name on one shared PowerShell instance and
        /// collects the installed version strings in a case-insensitive set per module. Names with
        /// no output are left out of the dictionary, and callers treat a missing key as not
        /// installed. An exception stops the loop, but entries gathered before it are returned.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetRequiredModulesVersion(List<string> inModules)
        {
            Dictionary<string, HashSet<string>> ret = new Dictionary<string, HashSet<string>>();
            PowerShell psCmd = PowerShell.Create();
            try
            {
                foreach (var mName in inModules)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetPSVersion>>:{0}", mName);
                    psCmd.Commands.Clear();
                    // The name is passed as a script argument bound to $name instead of being
                    // spliced into the script text.
                    Collection<PSObject> results = psCmd.AddScript("param($name) Get-Module $name -ListAvailable | %{ if($_ -ne $Null){ $_.Version.ToString() } }").AddArgument(mName).Invoke();
                    psCmd.Commands.Clear();
                    if (results != null && results.Count > 0)
                    {
                        ret[mName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var res in results)
                        {
                            // Each pipeline item is expected to be the string produced by
                            // Version.ToString() in the script; a set removes duplicates when
                            // several copies of the same version are installed.
                            string vr = (string)res.BaseObject;
                            ret[mName].Add(vr);
                            PolicyManagerWindowsService.GetLog().Trace("GetPSVersion>> Version: {0}", vr);
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("GetPSVersion<<");
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetPSVersion]>>");
            }
            finally
            {
                psCmd.Dispose();
                psCmd = null;
            }
            return ret;
        }

        /// <summary>
        /// Package counterpart of GetRequiredModulesVersion: it uses Get-Package per name, with the
        /// same omission of names that return nothing and the same partial result after an
        /// exception.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetRequiredPackagesVersion(List<string> inModules)
        {
            Dictionary<string, HashSet<string>> ret = new Dictionary<string, HashSet<string>>();
            PowerShell psCmd = PowerShell.Create();
            try
            {
                foreach (var pName in inModules)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetRequiredPackagesVersion>>:{0}", pName);
                    psCmd.Commands.Clear();
                    Collection<PSObject> results = psCmd.AddScript("param($name) Get-Package $name | %{ if($_ -ne $Null){ $_.Version.ToString() } }").AddArgument(pName).Invoke();
                    psCmd.Commands.Clear();
                    if (results != null && results.Count > 0)
                    {
                        ret[pName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var res in results)
                        {
                            string vr = (string)res.BaseObject;
                            ret[pName].Add(vr);
                            PolicyManagerWindowsService.GetLog().Trace("GetPSVersion>> Version: {0}", vr);
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("GetRequiredPackagesVersion<<");
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetRequiredPackagesVersion]>>");
            }
            finally
            {
                psCmd.Dispose();
                psCmd = null;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Created lazily on first access and then reused, wrapping this host so that scripts
        /// reading the host's PrivateData receive the CPSHost instance itself.
        /// </summary>
        public override PSObject PrivateData
        {
            get
            {
                return _privateData ?? (_privateData = new PSObject(this));
            }
        }

        /// <summary>
        /// Runs AddToOutputCollections in the given session to route a result or error text. For
        /// example, isError false with resultString "$x" runs "(AddToOutputCollections -ToResult
        /// $x)". Blank input does nothing, and failures are only logged.
        /// </summary>
        public static void HandleResultCollection(PowerShell psHost, string resultString, bool isError)
        {
            if (!string.IsNullOrWhiteSpace(resultString))
            {
                string addToOutputCollectionCmd = string.Format(PutToResultCollectionCmd, isError ? "ToError" : "ToResult", resultString);
                PolicyManagerWindowsService.GetLog().Trace("[HandleResultCollection]>> {0}", addToOutputCollectionCmd);
                try
                {
                    psHost.Commands.Clear();
                    psHost.AddScript(addToOutputCollectionCmd).Invoke();
                    psHost.Commands.Clear();
                    if (psHost.Streams.Error != null)
                    {
                        // Clears the error stream so errors raised by this bookkeeping call do not
                        // appear as errors of the script that runs next on the same instance.
                        psHost.Streams.Error.Clear();
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[HandleResultCollection]>>");
                }
            }
        }

        /// <summary>
        /// Decides whether a command runs, based on its ExecuteIf script evaluated in the caller's
        /// session. The result is true unless the script yields exactly one Boolean false; no
        /// behaviour, a blank script, an exception, several results or a non-Boolean result all
        /// give true.
        /// </summary>
        public static bool IsExecuteCommand(PowerShell psHost, BehaviorManager commandBehaviour)
        {
            if (commandBehaviour != null && !string.IsNullOrWhiteSpace(commandBehaviour.ExecuteIf))
            {
                try
                {
                    var executeIf = commandBehaviour.ExecuteIf.Trim();
                    // A bare expression is wrapped in a script block and invoked so it runs as a
                    // single value: "$a -gt 1" becomes "{ $a -gt 1 }.InvokeReturnAsIs()". Text
                    // already starting with "{" only gets the invoke suffix.
                    if (!executeIf.StartsWith("{"))
                    {
                        executeIf = string.Format("{{ {0} }}.InvokeReturnAsIs()", executeIf);
                    }
                    else
                    {
                        executeIf = string.Format("{0}.InvokeReturnAsIs()", executeIf);
                    }
                    psHost.Commands.Clear();
                    Collection<PSObject> results = psHost.AddScript(executeIf).Invoke();
                    psHost.Commands.Clear();
                    PolicyManagerWindowsService.GetLog().Trace("[IsExecuteCommand]>>: {0}", executeIf);
                    if (results.Count == 1 && results[0].BaseObject is bool)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[IsExecuteCommand]>> Result: {0}", (bool)results[0].BaseObject ? "-Execute-" : "-Skip-");
                        return (bool)results[0].BaseObject;
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[IsExecuteCommand]>>");
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the ExecuteIfSuccess script in the caller's session and always returns true. Errors
        /// the script writes to the error stream are joined into one log entry, and exceptions are
        /// traced.
        /// </summary>
        public static bool ExecuteIfSuccessCommand(PowerShell psHost, BehaviorManager commandBehaviour)
        {
            if (commandBehaviour != null && !string.IsNullOrWhiteSpace(commandBehaviour.ExecuteIfSuccess))
            {
                try
                {
                    var executeIfSuccess = commandBehaviour.ExecuteIfSuccess.Trim();
                    PolicyManagerWindowsService.GetLog().Trace("[ExecuteIfSuccessCommand]>>: {0}", executeIfSuccess);
                    psHost.Commands.Clear();
                    psHost.AddScript(executeIfSuccess).Invoke();
                    psHost.Commands.Clear();
                    // Errors are logged but not cleared, so they remain in the stream for code
                    // that reads it later.
                    if (psHost.Streams != null && psHost.Streams.Error != null && psHost.Streams.Error.Count > 0)
                    {
                        PSDataCollection<ErrorRecord> errors = psHost.Streams.Error;
                        if (errors != null && errors.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (var error in errors)
                            {
                                sb.AppendLine(error.ToString());
                            }
                            PolicyManagerWindowsService.GetLog().Error("ExecuteIfSuccessCommand>>:Error>{0}", sb.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[ExecuteIfSuccessCommand]>>");
                }
            }
            return true;
        }

        /// <summary>
        /// Takes a snapshot of the global variable names, for a later RemoveUnusedVariables call to
        /// preserve. The set is case-insensitive, and on failure it is returned empty.
        /// </summary>
        public static HashSet<string> StoreDefaultVariablesNames(PowerShell psHost)
        {
            var ret = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            try
            {
                psHost.Commands.Clear();
                psHost.AddScript("Get-Variable -scope global | ForEach-Object {$_.Name} ");
                var results = psHost.Invoke();
                psHost.Commands.Clear();

                if (results != null && results.Count > 0)
                {
                    foreach (var sStr in results)
                    {
                        string name = (sStr.BaseObject).ToString();
                        ret.Add(name);
                        // The name KeepThisVariables is added so the variable that
                        // RemoveUnusedVariables creates to hold this set is not removed with the
                        // others. It is added only when at least one name was read.
                        ret.Add("KeepThisVariables");
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[StoreDefaultVariablesNames]>>");
            }
            return ret;
        }

        /// <summary>
        /// Removes every global variable whose name is not in keepThis, restoring the session to
        /// the state captured by StoreDefaultVariablesNames before the next run. An empty set marks
        /// every global variable for removal.
        /// </summary>
        public static void RemoveUnusedVariables(PowerShell psHost, HashSet<string> keepThis)
        {
            try
            {
                // The set is handed to the script as a global variable so that -notcontains can
                // test each name against it inside the pipeline.
                psHost.Runspace.SessionStateProxy.SetVariable("KeepThisVariables", keepThis);
                psHost.Commands.Clear();
                psHost.AddScript("Get-Variable -scope global | Where-Object {$KeepThisVariables -notcontains $_.Name} | Remove-Variable -scope global").Invoke();
                psHost.Commands.Clear();
                GC.Collect();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[StoreDefaultVariablesNames]>>");
            }
        }

        /// <summary>
        /// Accepts the value a script returns: one Hashtable, or an object array of Hashtables.
        /// Each entry with non-blank Name and ComputerName values maps that computer to that
        /// extension name. Any other type, or an empty array, changes nothing.
        /// </summary>
        public void UpdatePasswordSessionCache(object cachedData)
        {
            if (cachedData == null)
                return;

            try
            {
                var toCache = new List<Hashtable>();

                PolicyManagerWindowsService.GetLog().Trace("UpdatePasswordSessionCache>>");

                if (cachedData is object[])
                {
                    foreach (var val in (object[])cachedData)
                    {
                        // Every element is cast before any mapping is written, so one
                        // non-Hashtable element throws, the exception is logged, and none of the
                        // entries are applied.
                        toCache.Add((Hashtable)val);
                    }
                }
                else if (cachedData is Hashtable)
                {
                    toCache.Add((Hashtable)cachedData);
                }
                if (toCache.Count == 0)
                    return;

                foreach (var val in toCache)
                {
                    string extName = val["Name"] as string;
                    string compName = val["ComputerName"] as string;
                    if (!string.IsNullOrWhiteSpace(extName) && !string.IsNullOrWhiteSpace(compName))
                    {
                        // A later entry for the same computer name overwrites the extension
                        // recorded earlier.
                        _mapPasswordCacheCompNameToExt[compName] = extName;
                        PolicyManagerWindowsService.GetLog().Trace("UpdatePasswordSessionCache >: {0}->{1}", extName, compName);
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdatePasswordSessionCache>>");
            }

        }

        /// <param name="extId"></param>
        /// <param name="cred"></param>
        public void SetExtensionPasswordVariable(string extId, PSCredential cred)
        {
            // Stores or replaces the credential for an extension id. A blank id is ignored, while
            // a null credential is stored as given.
            PolicyManagerWindowsService.GetLog().Trace("SetExtensionPasswordVariable>>");
            if (string.IsNullOrWhiteSpace(extId))
                return;
            _mapPasswordCacheExtPwdVarNametoCred[extId] = cred;
        }

        /// <summary>
        /// Computer names known to the password cache, built as a new list on each read from the
        /// computer-to-extension map.
        /// </summary>
        public List<string> SessionServers
        {
            get
            {
                return _mapPasswordCacheCompNameToExt.Select(x => x.Key).ToList();
            }
        }

        /// <summary>
        /// Resolves a credential in two lookups: target computer to extension id, then extension id
        /// to credential. It returns null when either lookup misses.
        /// </summary>
        public PSCredential GetCredentials(string target)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetCredentials>> HostId:{0} target:{1}", this.HostId, target);
            // The flag is raised before the lookup, so even a request that finds no credential
            // makes the next IsValidateSessionOnExpire call return true.
            this.CredentialWasRequested = true;
            PSCredential ret = null;
            if (_mapPasswordCacheCompNameToExt.ContainsKey(target))
            {
                var extId = _mapPasswordCacheCompNameToExt[target];
                // Sniffer.SetBeforeConnect is notified for any target with a known extension, even
                // when no credential has been stored for that extension.
                Sniffer.SetBeforeConnect(extId);

                if (!_mapPasswordCacheExtPwdVarNametoCred.ContainsKey(extId))
                    return null;

                var cred = _mapPasswordCacheExtPwdVarNametoCred[extId];
                ret = cred;
            }
            return ret;
        }

        /// <summary>
        /// Converts script records into a domain-to-server map serialized as XML and prefixed with
        /// "[MAP]-". Each record reads the optional keys Domain, Dc, User and Pw; an absent key, or
        /// a value that is not a string, leaves that field null. A null or empty input returns an
        /// empty string.
        /// </summary>
        public string GetDomainToDCSuspendMap(object[] recs)
        {
            if (recs != null && recs.Length > 0)
            {
                DomainToScMapClass suspendMap = new DomainToScMapClass() { DomainToScMapClassRecords = new List<DomainToScMapClassRecord>() };

                // The foreach cast requires every element to be a Hashtable; any other element
                // throws InvalidCastException, and no exception handler is present in this method.
                foreach (Hashtable dtest in recs)
                {
                    DomainToScMapClassRecord record = new DomainToScMapClassRecord();

                    if (dtest.ContainsKey("Domain"))
                    {
                        record.Domain = dtest["Domain"] as string;
                    }
                    if (dtest.ContainsKey("Dc"))
                    {
                        record.Server = dtest["Dc"] as string;
                    }
                    if (dtest.ContainsKey("User"))
                    {
                        record.User = dtest["User"] as string;
                    }
                    if (dtest.ContainsKey("Pw"))
                    {
                        record.Pwd = dtest["Pw"] as string;
                    }

                    suspendMap.DomainToScMapClassRecords.Add(record);
                }
                if (suspendMap.DomainToScMapClassRecords.Count > 0)
                    return "[MAP]-" + DomainToScMapClass.ToXml(suspendMap);
            }
            return string.Empty;
        }

        #region XML Type Error Set - CleanProblematicPsNodesForXsltBeforeParse
        /// <summary>
        /// Compiles XSLT stylesheet text and caches the result under that exact text, so identical
        /// text is compiled only once and any difference in the text produces a separate entry.
        /// There is no locking around the check and the store.
        /// </summary>
        private static XslCompiledTransform GetXsltCache(string strCache)
        {
            if (CompiledTransformCache.ContainsKey(strCache))
            {
                return CompiledTransformCache[strCache];
            }
            // Passing true enables debugging for the compiled transform.
            XslCompiledTransform ret = new XslCompiledTransform(true);
            using (XmlTextReader reader = new XmlTextReader(strCache, XmlNodeType.Document, null))
            {
                reader.XmlResolver = null;
                // The reader parses the string itself as the document, and its resolver is set to
                // null. The XsltSettings turn off the document() function and allow embedded
                // script blocks, and imports or includes are resolved with an XmlUrlResolver.
                ret.Load(reader, new XsltSettings(false, true), new XmlUrlResolver());
            }
            CompiledTransformCache[strCache] = ret;
            return ret;
        }
        #endregion XML Type Error Set - CleanProblematicPsNodesForXsltBeforeParse


    }
}
