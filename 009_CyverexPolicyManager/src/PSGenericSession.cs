/*
 * Builds and maintains one PowerShell runspace that rules run in. PrepareSession creates the
 * runspace on a custom host and imports the extension modules. It also publishes configuration and
 * state as session variables, opens extension connections and computes license statuses.
 * KeepAlive, ValidateSession and RiseError watch the session's health and set MarkToDelete so the
 * owner can recycle it. FreeSession and Dispose close the connections and release the PowerShell
 * objects. License results are kept in one dictionary guarded by _sync; HasValid*,
 * FirstTrialEnded, IsOffice365InTrialMode and CheckLicenseInt read it, and CheckLicenseInt throws
 * when a rule may not run.
 */
using Newtonsoft.Json;
using Ionic.Zip;
using Cyverex.License;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Reflection;
using System.Linq.Expressions;
using static Cyverex.PolicyManager.CPSHost;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// PrepareSession must run before ValidateSession and UpdateSessionServertoPassword. Both read
    /// InitInfo.SessionFlags without a null check, and they use _ps once past that check.
    /// </summary>
    internal class PSGenericSession : IDisposable
    {
        #region members
        /// <summary>
        /// Created and opened in PrepareSession, then disposed and set back to null in FreeSession.
        /// A null value means there is no live session, and Dispose and FreeSession test for that.
        /// </summary>
        private Runspace _runspace = null;
        /// <summary>
        /// This single PowerShell instance is bound to _runspace and shared by every script call in
        /// the class. Callers clear Commands before or after each Invoke, because commands added
        /// earlier would otherwise run again on the next Invoke.
        /// </summary>
        private PowerShell _ps = null;
        /// <summary>
        /// PrepareSession replaces this with InitInfo.ListOfExtension itself, not a copy. The same
        /// list is then passed to the open, close and keep-alive connection calls.
        /// </summary>
        private List<string> _listOfExtension = new List<string>();
        /// <summary>
        /// Filled as an out parameter by CPSHost.InitScripts. It is exposed to scripts as
        /// InternalFunctionFixedNames and passed to the connection calls.
        /// </summary>
        private Dictionary<string, FixedFuncNames> _fixedNames = new Dictionary<string, FixedFuncNames>();
        /// <summary>
        /// The fatal-error callback given to host.SetHost appends here. Nothing in this class
        /// clears the list, so once it holds an entry, every later RiseError call logs the entries
        /// again and marks the session for deletion.
        /// </summary>
        public List<string> FatalErrors { get; } = new List<string>();
        /// <summary>
        /// Passed as the session id when NextRuleStarted raises NextRuleStartedCommand.
        /// </summary>
        public Guid CurrentActionInstanceId { get; set; }
        public RuleManager RuleManagerInstance { get; set; }
        /// <summary>
        /// A lazily filled cache of the session's commands; the AllCommandLetsInfos property fills
        /// it while holding a lock on the list itself.
        /// </summary>
        readonly List<CommandInfo> _allCommandLetsInfos = new List<CommandInfo>();
        /// <summary>
        /// Replaced in PrepareSession by DbManager.GetExtDisabledStatus. CheckLicenseInt treats a
        /// false value as a disabled extension and throws for rules that use it.
        /// </summary>
        IDictionary<string, bool> _extStatuses = new Dictionary<string, bool>();
        public DbManager DbManager { get; set; }
        /// <summary>
        /// A case-insensitive set of variable names captured once, at the end of PrepareSession.
        /// StoreInitialVaraibles replaces the whole set with what
        /// CPSHost.StoreDefaultVariablesNames returns.
        /// </summary>
        HashSet<string> _initialVariables = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// RiseError, MarkForDeletion and the working-set check set this flag, and ResetError
        /// clears it. The class only records the flag; recycling the session is left to whoever
        /// reads it.
        /// </summary>
        public bool MarkToDelete { get; set; }
        /// <summary>
        /// Keyed by special license name, by extension id, or by extension id plus "-DG" for group
        /// licenses. UpdateLicenseInfo rebuilds it in place while holding _sync.
        /// </summary>
        Dictionary<string, LicenseStatus> _licensesStatus = new Dictionary<string, LicenseStatus>();
        public InitSessionInfo InitInfo { get; set; }
        public CPSHost Host { get; set; }
        /// <summary>
        /// Receives the error list from opening connections in PrepareSession. The catch block in
        /// PrepareSession logs these entries when initialization fails.
        /// </summary>
        IEnumerable<string> _errorsListOnOpenSession = new List<string>();
        /// <summary>
        /// Maps each loaded extension id to its display name. It is filled for every module the
        /// loader returns, not only for the session's extensions.
        /// </summary>
        Dictionary<string, string> _extNames = new Dictionary<string, string>();

        /// <summary>
        /// Module names to import, compared ordinally and ignoring case, so a module listed by
        /// several extensions is imported once.
        /// </summary>
        HashSet<string> _importedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #region Dispose
        /// <summary>
        /// Runs the disposing path and suppresses finalization. The class declares no finalizer, so
        /// cleanup happens only through this call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the session only when called with disposing true and at least one of _ps or
        /// _runspace still exists, so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_ps != null || _runspace != null)
                {
                    FreeSession();
                }
            }
        }
        #endregion

        //Gets the PowerShell instance for running scripts within this shell
        public PowerShell GetPowerShell()
        {
            return _ps;
        }

        // gets the runspace this shell represents.
        public Runspace GetRunspace()
        {
            return _runspace;
        }

        /// <summary>
        /// Gets the listof extension modules included in the shell
        /// </summary>
        public List<string> GetListOfExtension()
        {
            return _listOfExtension;
        }

        /// <summary>
        /// Exposes the same dictionary that InitScripts produced, not a copy.
        /// </summary>
        public Dictionary<string, FixedFuncNames> FixedNames
        {
            get
            {
                return _fixedNames;
            }
        }

        private void ClearAllCommandLetsInfos()
        {
            lock (_allCommandLetsInfos)
            {
                _allCommandLetsInfos.Clear();
            }
        }

        /// <summary>
        /// The first read fills the cache from CPSHost.GetAllFunctions(_ps), and later reads return
        /// it without querying again. If the query yields nothing, the list stays empty and each
        /// read queries again.
        /// </summary>
        public List<CommandInfo> AllCommandLetsInfos
        {
            get
            {
                lock (_allCommandLetsInfos)
                {
                    // Count zero is the only "not loaded" marker, so an empty result is not
                    // remembered.
                    if (_allCommandLetsInfos.Count == 0)
                    {
                        foreach (var cInfo in CPSHost.GetAllFunctions(_ps))
                        {
                            _allCommandLetsInfos.Add(cInfo);
                        }
                    }
                }

                // Returns the internal list itself; the lock covers only the filling step above.
                return _allCommandLetsInfos;
            }
        }

        public IDictionary<string, bool> ExtStatuses
        {
            get
            {
                return _extStatuses;
            }
        }
        public Dictionary<string, LicenseStatus> LicensesStatus
        {
            get
            {
                return _licensesStatus;
            }
        }

        public IEnumerable<string> ErrorsListOnOpenSession
        {
            get
            {
                return _errorsListOnOpenSession;
            }
        }
        #endregion


        /// <summary>
        /// Guards _dicModules and _licensesStatus in GetModules, UpdateLicenseInfo,
        /// HasValidLicense, FirstTrialEnded and IsOffice365InTrialMode. The Sync property exposes
        /// the same object to outside code.
        /// </summary>
        private object _sync = new object();
        /// <summary>
        /// Sync object for locking
        /// </summary>
        public object Sync
        {
            get
            {
                return _sync;
            }
        }

        /// <summary>
        /// Supplies the extension descriptions; GetModules asks it again on every call.
        /// </summary>
        ModulesLoader _modulesLoader = new ModulesLoader();

        /// <summary>
        /// Holds the result of the most recent GetModules call and is overwritten each time.
        /// </summary>
        Dictionary<string, PmExtension> _dicModules;
        /// <summary>
        /// Gets the modules.
        /// </summary>
        /// <returns>Modules loaded</returns>
        public List<PmExtension> GetModules()
        {
            lock (_sync)
            {
                // Reloads from the loader on every call instead of reusing _dicModules.
                // PrepareSession and UpdateLicenseInfo therefore each see the loader's current
                // result.
                _dicModules = _modulesLoader.GetModules();
                return _dicModules.Values.ToList();
            }
        }

        /// <summary>
        /// Frees the session.
        /// </summary>
        public void FreeSession()
        {
            // Connections are closed only when both PowerShell objects exist and the session is
            // not a credential-manager session. PrepareSession never opens connections for that
            // flag, so there is nothing to close for it.
            if (_ps != null && _runspace != null && !InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.SessionAsSimpleCredManager))
            {
                ///Close all connections
                IEnumerable<string> errorsListOnCloseSession;
                // The false argument selects closing. The error list this call returns is dropped,
                // so the teardown continues regardless.
                RuleManager.OpenCloseConnections(_ps, _listOfExtension, _fixedNames, false, false, _extNames, out errorsListOnCloseSession);
            }

            try
            {
                // Exceptions here are swallowed so that disposing _ps and the runspace below
                // always gets a chance to run.
                CleanupTeamsTelemetryPsPool();
            }
            catch
            {
                /// We should avoid this error to prevent service session tracking
            }

            /// This task can cause a process crash (_ps.Dispose eventually calls PSHostUserInterface.RawUI!)
            /// https://microsoft.public.win32.programmer.kernel.narkive.com/A9blBu6y/problem-with-system-console-not-being-initialized
            /// https://github.com/dotnet/runtime/blob/main/src/libraries/System.Console/src/System/ConsolePal.Windows.cs#L25
            CleanupConsoleHooker();    /// This avoids the issue

            // _ps is disposed before the runspace it is bound to, and both are set to null so
            // Dispose and a repeated FreeSession skip them.
            if (_ps != null)
            {
                //Powershell for the init may not have been disposed if the creation of the session fails
                _ps.Dispose();
                _ps = null;
            }
            if (_runspace != null)
            {
                _runspace.Dispose();
                _runspace = null;
            }

            // Forces a collection right after the disposals. By this point CleanupConsoleHooker
            // has already removed the Console hooker object from the picture.
            GC.Collect();
        }

        /// <summary>
        /// Cleans ups 'Console._hooker' internal staic member to make sure GC will remove it during session cleanup
        /// Avoids the crash "Fatal error. Internal CLR error. (0x80131506)" during the eventual '_ps.Dispose' because
        /// '_ps.Dispose' caused GC and this caused 'Console._hooker' to be disposed and there is a finalizer that tries
        /// to free libc domain
        /// </summary>
        private static void CleanupConsoleHooker()
        {
            // Uses reflection to reach the private static field _hooker on System.Console. Each
            // missing piece ends the method early with a numbered trace, so a runtime without that
            // field is left alone.
            PolicyManagerWindowsService.GetLog().Trace("CleanupConsoleHooker<<");

            var fi = typeof(Console).GetField("_hooker", BindingFlags.NonPublic | BindingFlags.Static);
            // GetField returns null when the runtime's Console has no such field; that is exit 1.
            if (fi == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupConsoleHooker. Exit 1");
                return;
            }

            // A static field is read with a null target. A null value means no hooker exists yet,
            // which is exit 2.
            var hooker = fi.GetValue(null);
            if (hooker == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupConsoleHooker. Exit 2");
                return;
            }

            /// This is not enough because GC can restore the reference to the instance if it exists which disposes it and tries to free unmanaged libc domain causing the crash
            GC.SuppressFinalize(hooker); // !!!

            PolicyManagerWindowsService.GetLog().Trace("CleanupConsoleHooker. Set hoker to null");
            // Clearing the static field removes its root reference. Together with SuppressFinalize
            // above, the object can be collected without its finalizer running.
            fi.SetValue(null, null); // !!!

            PolicyManagerWindowsService.GetLog().Trace("CleanupConsoleHooker>>");
        }

        /// <summary>
        /// Looks up a runspace pool held in a private static field of an already loaded cmdlet
        /// assembly, and closes it if the pool was created. Nothing is loaded or created here: each
        /// of the nine early exits returns as soon as a piece is absent.
        /// </summary>
        private static void CleanupTeamsTelemetryPsPool()
        {
            PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool<<");

            // Searches only assemblies already loaded into the current AppDomain, matching the
            // simple name ordinally and ignoring case.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.GetName()?.Name, "Microsoft.Teams.ConfigAPI.Cmdlets.private"));
            if (asm == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 1");
                return;
            }

            var tp = asm.GetTypes().FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.FullName, "Microsoft.Teams.ConfigApi.Cmdlets.CsInternalPsTelemetry"));
            if (tp == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 2");
                return;
            }

            // Reads a private static field, so GetValue below passes a null target.
            var fndef = tp.GetField("LazyInvokeRunspacePool", BindingFlags.NonPublic | BindingFlags.Static);
            if (fndef == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 3");
                return;
            }

            var oFndef = fndef.GetValue(null);
            if (oFndef == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 4");
                return;
            }

            var fndefType = oFndef.GetType();
            if (fndefType == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 5");
                return;
            }

            var prv = fndefType.GetProperty("IsValueCreated");
            if (prv == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 6");
                return;
            }

            // The value must be a bool equal to true. Any other result means the wrapped value was
            // never created, so Value is never read; exit 7 covers that.
            var b = prv.GetValue(oFndef);
            if (b == null || !(b is bool) || !(bool)b)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 7");
                return;
            }

            var prvv = fndefType.GetProperty("Value");
            if (prvv == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 8");
                return;
            }

            // The as cast turns a value of any other type into null, which leads to exit 9.
            var pool = prvv.GetValue(oFndef) as RunspacePool;
            if (pool == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Exit 9");
                return;
            }

            try
            {
                PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool. Cleanup.");
                // Close comes before Dispose. Any failure in either is logged and not rethrown, so
                // FreeSession continues.
                pool.Close();
                pool.Dispose();
                pool = null;
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "CleanupTeamsTelemetryPsPool. Error: {0}");
            }

            PolicyManagerWindowsService.GetLog().Trace("CleanupTeamsTelemetryPsPool>>");
        }

        /// <summary>
        /// Takes the initial-variable snapshot and refuses to run twice. A second PrepareSession on
        /// the same instance throws here, inside PrepareSession's try block, and that
        /// PrepareSession returns Result false.
        /// </summary>
        private void StoreInitialVaraibles()
        {
            if (_initialVariables.Any())
            {
                PolicyManagerWindowsService.GetLog().Trace("StoreInitialVaraibles - It should execute only one time!!!");
                throw new Exception("It should execute only one time!!!");
            }
            // Replaces the set wholesale, so the snapshot reflects the variables present once all
            // initialization is done.
            _initialVariables = CPSHost.StoreDefaultVariablesNames(_ps);
        }

        /// <summary>
        /// Hands the snapshot to RemoveUnusedVariables. It does nothing before PrepareSession, or
        /// when the snapshot is empty, because of the checks below.
        /// </summary>
        public void ClearInitialVaraibles()
        {
            PolicyManagerWindowsService.GetLog().Trace("ClearInitialVaraibles");
            if (_ps != null && _initialVariables != null && _initialVariables.Any())
            {
                RemoveUnusedVariables(_ps, _initialVariables);
            }
        }

        /// <summary>
        /// The delegate's arguments are the session id (CurrentActionInstanceId), the rule id and
        /// the rule name.
        /// </summary>
        public delegate void NextRuleStartedAction(Guid sessionId, Guid ruleId, string ruleName);
        /// <summary>
        /// A public field that may be null; NextRuleStarted checks for null before invoking it.
        /// </summary>
        public NextRuleStartedAction NextRuleStartedCommand;

        public void NextRuleStarted(Guid ruleId, string name)
        {
            if (NextRuleStartedCommand != null)
            {
                NextRuleStartedCommand.Invoke(CurrentActionInstanceId, ruleId, name);
            }
        }

        /// <summary>
        /// Refreshes the extension connections and counts one tick toward the periodic working-set
        /// check. It is skipped entirely when there is no PowerShell instance.
        /// </summary>
        public void KeepAlive()
        {
            PolicyManagerWindowsService.GetLog().Trace("Keep Alive>>");
            if (_ps != null)
            {
                IEnumerable<string> errorsListOnKeepAliveOpenSession;
                // The error list from the keep-alive call is dropped and is not added to
                // FatalErrors.
                RuleManager.KeepAlive(_ps, _listOfExtension, FixedNames, ExtStatuses, out errorsListOnKeepAliveOpenSession);
                CheckForRestartOnMemoryUsage();
            }
            PolicyManagerWindowsService.GetLog().Trace("Keep Alive<<");
        }

        /// <summary>
        /// Shared by KeepAlive and ValidateSession. Both increment it through
        /// CheckForRestartOnMemoryUsage, so the 20-call window counts calls from either source.
        /// </summary>
        int _checkForRestartOnMemoryUsageCount = 0;


        /*
         *  This is required to avoid heavy services with the related session.
         *  The root reason of such targeting is module loading. The first sessions is getting well, but
         *  the second one and later sessions use it in a different way and it is leading to a leak.
         *  Actually, this is a workaround to keep services healthy but it doesn't resolve the issue itself as
         *  we were not able to catch the source of the problem.
         */
        protected void CheckForRestartOnMemoryUsage()
        {
            // Every call increments the counter, and only the 20th call does the real check. That
            // call resets the counter to 0, then compares the whole process's working set with
            // PSSessionModule.RestartSessionOnWorkingSet when that setting is positive. For
            // example, with a setting of 2,000,000,000 bytes and a working set of 2,100,000,000
            // bytes, it writes an event-log entry and marks this session for deletion. Calls 1 to
            // 19 only log the count.
            PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>");
            _checkForRestartOnMemoryUsageCount++;
            PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>checkForRestartOnMemoryUsageCount: {0}", _checkForRestartOnMemoryUsageCount);
            if (_checkForRestartOnMemoryUsageCount == 20)
            {
                _checkForRestartOnMemoryUsageCount = 0;
                // A setting of zero or less turns the memory check off, but the counter still
                // cycles.
                if (PSSessionModule.RestartSessionOnWorkingSet > 0)
                {
                    try
                    {
                        var processMemoryBytes = Process.GetCurrentProcess().WorkingSet64;
                        PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>WorkingSet64: {0}", processMemoryBytes);
                        PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>RestartSessionOnWorkingSet: {0}", PSSessionModule.RestartSessionOnWorkingSet);
                        // The comparison is greater than or equal, so a working set exactly at the
                        // limit already marks the session.
                        if (processMemoryBytes >= PSSessionModule.RestartSessionOnWorkingSet)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("MarkForDeletion-PSSessionModule.RestartSessionOnWorkingSet");
                            // The physical memory figure is used only in the event message text.
                            var physicalMemory = MemoryInfo.GetPhysicalMemory();
                            PolicyManagerWindowsService.WriteEventLog(
                                $"One of rule execution sessions consumed too much RAM and will be recycled now. RAM consumption: {processMemoryBytes} of {physicalMemory}.", 6222, EventLogEntryType.Error);
                            MarkForDeletion();
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckForRestartOnMemoryUsage)]>>");
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage<<");
            }
        }

        /// <summary>
        /// Builds a Hashtable of country names from an embedded XML resource and publishes it as
        /// CountryCodeNamesMap. It does nothing when there is no runspace.
        /// </summary>
        private void SetCountryCodeMaps()
        {
            if (_runspace == null)
            {
                return;
            }

            // Created before the try block, so it is published even when parsing fails part way:
            // with every entry added before the failure, or empty when the resource is missing.
            Hashtable map = new Hashtable();
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cyverex.PolicyManager.CoutryCodes.xml"))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            String resourceString = reader.ReadToEnd();

                            if (!String.IsNullOrWhiteSpace(resourceString))
                            {
                                using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(new StringReader(resourceString)))
                                {
                                    // Each "country" element contributes one entry built from its
                                    // name, alpha-2 and country-code attributes.
                                    while (xmlReader.ReadToFollowing("country"))
                                    {
                                        xmlReader.MoveToAttribute("name");
                                        String countryName = xmlReader.Value;

                                        xmlReader.MoveToAttribute("alpha-2");
                                        String alpha2 = xmlReader.Value;

                                        xmlReader.MoveToAttribute("country-code");
                                        String countryCode = xmlReader.Value;

                                        // The key is the alpha-2 value, an underscore and the
                                        // numeric code converted to an int, so leading zeros drop:
                                        // "XY" with "007" becomes "XY_7". A duplicate key makes
                                        // Add throw, and a non-numeric code makes the conversion
                                        // throw. Either way the catch below ends parsing with the
                                        // entries added so far.
                                        map.Add($"{alpha2}_{Convert.ToInt32(countryCode)}", countryName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "SetCountryCodeMaps");
            }

            // Runs after the catch, so the variable is always set while a runspace exists.
            _runspace.SessionStateProxy.SetVariable("CountryCodeNamesMap", map);
        }

        /// <summary>
        /// Builds the session in a fixed order: the host and runspace, execution policy, module
        /// imports, extension status and scripts, variables and limits, configuration variables,
        /// connections, country map, licenses, the password-session cache, and finally the variable
        /// snapshot and command cache. Any exception stops the sequence and returns Result false
        /// with the exception message. The partly built objects are left for FreeSession or Dispose
        /// to release.
        /// </summary>
        public SessionSimpleAnwser PrepareSession(InitSessionInfo initInfo)
        {
            // InitInfo is stored first because later steps such as UpdateSessionServertoPassword
            // read its flags.
            InitInfo = initInfo;
            PolicyManagerWindowsService.GetLog().Trace("Session initialization started...");
            PolicyManagerWindowsService.GetLog().Trace("Session Modules:{0}", string.Join(",", InitInfo.ListOfExtension.ToArray()));
            // Starts as success; only the catch block turns it into failure.
            SessionSimpleAnwser ssa = new SessionSimpleAnwser
            {
                Result = true,
                Details = string.Empty,
            };
            _listOfExtension = InitInfo.ListOfExtension;
            try
            {
                // The runspace is created on this custom host, so host-level callbacks, such as
                // the fatal-error delegate registered below, belong to this session.
                var host = new CPSHost(new PSRunContext())
                {
                    IsChildPsSession = true
                };
                Host = host;

                _runspace = RunspaceFactory.CreateRunspace(host);
                _runspace.Open();
                //Create a shell
                _ps = PowerShell.Create();
                _ps.Runspace = _runspace;

                // Wired after _ps exists because the host receives it. The lambda routes fatal
                // messages into FatalErrors, which RiseError later inspects.
                host.SetHost(_ps, RuleManagerInstance, (s) => { FatalErrors.Add(s); }, DbManager);

                // The id-to-name map covers every loaded module, so error texts from the
                // connection calls can name any extension.
                List<PmExtension> modules = GetModules();
                foreach (var module in modules)
                {
                    _extNames[module.Id] = module.Name;
                }
                List<PmExtension> pmExtModules = new List<PmExtension>();
                // The execution policy is set for the process scope before any import, so module
                // scripts can load. Commands are cleared afterwards so the Set-ExecutionPolicy
                // call does not run again with the next script.
                _ps.AddScript("Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process -Force").Invoke();
                _ps.Commands.Clear();
                // Extension ids with no matching module, or whose module lists no PowerShell
                // modules, are skipped without an error.
                foreach (var extensionId in _listOfExtension)
                {
                    var module = modules.Find(e => e.Id == extensionId);
                    if (module != null && module.Modules != null && module.Modules.Count > 0)
                    {
                        foreach (PoShModule poShModule in module.Modules)
                        {
                            _importedModules.Add(poShModule.Name);
                        }
                        pmExtModules.Add(module);
                    }
                }

                // Rules and groups are fetched even without the import flag, because the final
                // trace reports their counts.
                var rules = DbManager.GetRulesObj();
                var groups = DbManager.GetGroupsObj();
                /// cause import of all possible dependent modules
                if (InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.ImportAllPossibleModules))
                {
                    // Group objects are appended to the rules list itself, so with this flag set,
                    // the logged rule count includes the groups.
                    rules.AddRange(groups);
                    HashSet<string> usedPSModNames;
                    RuleManager.UsedAllPsModules(rules, out usedPSModNames);

                    foreach (var name in usedPSModNames)
                    {
                        _importedModules.Add(name);
                    }
                    PolicyManagerWindowsService.GetLog().Trace("ImportAllPossibleModules:{0}", string.Join(",", _importedModules));
                }

                // Every collected name is imported in one call; the set has already removed
                // duplicates that differ only in case.
                RuleManager.ImportModules(_ps, _importedModules);
                _extStatuses = DbManager.GetExtDisabledStatus();
                CPSHost.InitExtEnabledVariable(_ps, _extStatuses);

                // Fills _fixedNames, which is later exposed as a variable and used for opening and
                // closing connections.
                CPSHost.InitScripts(_ps, modules, out _fixedNames);
                CPSHost.InitVariables(_ps, modules, DbManager);

                // The as int? cast yields null when the variable is missing or not an int. A null
                // compares false with 8192 below, so the limit is then left untouched.
                var maximumFunctionCount = _runspace.SessionStateProxy.GetVariable("MaximumFunctionCount") as int?;
                var maximumVariableCount = _runspace.SessionStateProxy.GetVariable("MaximumVariableCount") as int?;
                PolicyManagerWindowsService.GetLog().Trace("[PrepareSession] MaximumFunctionCount: {0}, MaximumVariableCount: {1}", maximumFunctionCount, maximumVariableCount);

                // The limits are only ever raised. A value of 4096 becomes 8192 and is read back
                // for the trace, while 10000 is kept as is.
                if (maximumFunctionCount < 8192)
                {
                    _runspace.SessionStateProxy.SetVariable("MaximumFunctionCount", 8192);
                    maximumFunctionCount = _runspace.SessionStateProxy.GetVariable("MaximumFunctionCount") as int?;
                    PolicyManagerWindowsService.GetLog().Trace("new MaximumFunctionCount: {0}", maximumFunctionCount);
                }

                if (maximumVariableCount < 8192)
                {
                    _runspace.SessionStateProxy.SetVariable("MaximumVariableCount", 8192);
                    maximumVariableCount = _runspace.SessionStateProxy.GetVariable("MaximumVariableCount") as int?;
                    PolicyManagerWindowsService.GetLog().Trace("new MaximumVariableCount: {0}", maximumVariableCount);
                }

                // Set to false for every session first; Service sessions overwrite it with true
                // below.
                _runspace.SessionStateProxy.SetVariable("Office365DoNoConnect", false);
                _runspace.SessionStateProxy.SetVariable("MainSession", InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.MainSession));
                // These settings land in static PSSessionModule properties shared by all sessions,
                // and each PrepareSession reads them again. The second argument is the value used
                // when the setting is absent.
                PSSessionModule.RemoteIdleTimeOut = SessionsManager.GetConfigSettings("RemoteIdleTimeOut", PSSessionModule.RemoteIdleTimeOut);
                PSSessionModule.Office365LicenseServicesAddIns = SessionsManager.GetConfigSettings("Office365LicenseServicesAddIns", "EXCHANGEARCHIVE*,MCOMEETADV,MCOMEETADV_GOV");
                PSSessionModule.MSOnlineReconnectAttempts = SessionsManager.GetConfigSettings("MSOnlineReconnectAttempts", "2");
                PSSessionModule.MSOnlineReconnectAttemptDelay = SessionsManager.GetConfigSettings("MSOnlineReconnectAttemptDelay", "5");
                PSSessionModule.MSOnlineMsolAccountSkuAttempts = SessionsManager.GetConfigSettings("MSOnlineMsolAccountSkuAttempts", "1");
                PSSessionModule.MSOnlineMsolAccountSkuAttemptDelay = SessionsManager.GetConfigSettings("MSOnlineMsolAccountSkuAttemptDelay", "30");
                PSSessionModule.ActiveDirectoryOverrideGC = SessionsManager.GetConfigSettings("ActiveDirectoryOverrideGC", "");

                // Service sessions get Office365DoNoConnect set to true and no CyverexIdleTimeOut
                // variable. All other sessions get the idle timeout instead.
                if (InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.Service))
                {
                    //Keeps the session open
                    _runspace.SessionStateProxy.SetVariable("Office365DoNoConnect", true);
                }
                else
                {
                    _runspace.SessionStateProxy.SetVariable("CyverexIdleTimeOut", PSSessionModule.RemoteIdleTimeOut);
                }

                _runspace.SessionStateProxy.SetVariable("SessionRunCacheCommands", InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.RunCacheCommands));
                _runspace.SessionStateProxy.SetVariable("Office365LicenseServicesAddIns", PSSessionModule.Office365LicenseServicesAddIns);
                _runspace.SessionStateProxy.SetVariable("MSOnlineReconnectAttempts", PSSessionModule.MSOnlineReconnectAttempts);
                _runspace.SessionStateProxy.SetVariable("MSOnlineReconnectAttemptDelay", PSSessionModule.MSOnlineReconnectAttemptDelay);
                _runspace.SessionStateProxy.SetVariable("MSOnlineMsolAccountSkuAttempts", PSSessionModule.MSOnlineMsolAccountSkuAttempts);
                _runspace.SessionStateProxy.SetVariable("MSOnlineMsolAccountSkuAttemptDelay", PSSessionModule.MSOnlineMsolAccountSkuAttemptDelay);
                _runspace.SessionStateProxy.SetVariable("ActiveDirectoryOverrideGC", PSSessionModule.ActiveDirectoryOverrideGC);
                _runspace.SessionStateProxy.SetVariable("ConnectEXOAttemptDelay", PSSessionModule.ConnectEXOAttemptDelay);
                _runspace.SessionStateProxy.SetVariable("MSGraphBetaApiName", SessionsManager.GetConfigSettings("MSGraphBetaApi", "beta"));
                // The directory of this assembly's file is passed to scripts as InstallCAFolder.
                var installCAFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                PolicyManagerWindowsService.GetLog().Trace("InstallCAFolder: {0}", installCAFolder);
                _runspace.SessionStateProxy.SetVariable("InstallCAFolder", installCAFolder);
                Sniffer.Inject();
                var bInitilized = Sniffer.ConnectedSystemToShellId;
                // Connections open only for sessions that are not credential-manager sessions. The
                // second bool is true unless the DontFixAutoSharingChannel flag is set, and the
                // errors collected go to _errorsListOnOpenSession.
                if (!InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.SessionAsSimpleCredManager))
                {
                    RuleManager.OpenCloseConnections(_ps, _listOfExtension, _fixedNames, true, !InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.DontFixAutoSharingChannel), _extNames, out _errorsListOnOpenSession);
                }
                // Published after connections open, so scripts see the same dictionary the
                // connection calls used.
                _runspace.SessionStateProxy.SetVariable("InternalFunctionFixedNames", _fixedNames);
                SetCountryCodeMaps();
                // Licenses are computed before CyverexInternalLI is set, so scripts see the
                // rebuilt statuses.
                UpdateLicenseInfo();
                _runspace.SessionStateProxy.SetVariable("CyverexInternalLI", LicensesStatus);
                UpdateSessionServertoPassword();
                // The snapshot is taken last, so every variable set during initialization counts
                // as initial and ClearInitialVaraibles keeps it.
                StoreInitialVaraibles();
                _ps.Commands.Clear();
                // This first read fills the command cache, and its count goes into the completion
                // trace.
                var totalFuncCount = AllCommandLetsInfos.Count();
                PolicyManagerWindowsService.GetLog().Trace("Session initialization finished...:Rules:{0},Groups:{1},Commands:{2}", rules.Count, groups.Count, totalFuncCount);
            }
            catch (Exception ex)
            {
                // Only logs errors gathered from opening connections. The exception message alone
                // becomes Details.
                if (ErrorsListOnOpenSession != null && ErrorsListOnOpenSession.Count() > 0)
                {
                    foreach (var s in ErrorsListOnOpenSession)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Error: {0}", s);
                    }
                }
                ssa.Result = false;
                ssa.Details = ex.Message;
                return ssa;
            }
            PolicyManagerWindowsService.GetLog().Trace("Session initialization finished...");
            return ssa;
        }

        /// <summary>
        /// Rebuilds all license statuses while holding _sync, in three passes. First, special
        /// licenses are checked against this assembly's major product version. Second, each
        /// extension in "enforce" licensing mode is checked against its own major version; when
        /// nothing is stored, a trial or no-trial license is created and saved, and a "-DG" group
        /// license is handled the same way. Third, any entry whose key is on the prohibited list is
        /// forced invalid.
        /// </summary>
        public void UpdateLicenseInfo()
        {
            lock (_sync)
            {
                // Cleared up front, so a license that fails validation below simply has no entry,
                // and HasValidLicense reports false for it.
                _licensesStatus.Clear();
                var certs = DbManager.GetLicensesData();
                var pmExtModules = GetModules();
                // The major part of this executable's product version is used only for the special
                // licenses.
                var currentProdMajorVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductMajorPart;
                // A special license name with no stored data, or with null data, gets no entry.
                foreach (var ruleName in RuleManager.SpecialLicenses)
                {
                    if (certs.ContainsKey(ruleName))
                    {
                        var licenseData = certs[ruleName];
                        if (licenseData != null)
                        {
                            try
                            {
                                var licenseCheckResult = new LicenseValidator().VerifyLicense(licenseData, currentProdMajorVersion, ruleName);
                                var licenseMessages = LicenseValidator.GetMessages(licenseCheckResult);
                                // An expired result uses the expired-license resource text;
                                // otherwise the title from the validator's messages is used.
                                var licenseMessage = licenseMessages != null && licenseCheckResult.Expired ? Resource.Error_LicenseExpired : licenseMessages.Title;
                                // An exact ordinal match of Expiration against this literal blanks
                                // the message while leaving Valid unchanged.
                                if (string.Compare(licenseData.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                                {
                                    licenseMessage = string.Empty;
                                }

                                // Valid needs all three conditions: IsValid true, not freeware
                                // mode, and not expired. FreeWareMode is stored separately for the
                                // banner logic.
                                _licensesStatus[ruleName] = new LicenseStatus
                                {
                                    LicenseDatas = licenseData,
                                    Valid = licenseCheckResult.IsValid && !licenseCheckResult.IsFreeWareMode && !licenseCheckResult.Expired,
                                    LicenseMessage = licenseMessage,
                                    FreeWareMode = licenseCheckResult.IsFreeWareMode
                                };
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            }
                        }
                    }
                }

                foreach (var pmExtension in pmExtModules)
                {
                    var tag = pmExtension.Id;
                    // The group license key is the extension id followed by "-DG". For example,
                    // "PM.Ext.AD" becomes "PM.Ext.AD-DG".
                    var ruleGroupTag = string.Format("{0}-DG", pmExtension.Id);
                    // The major version defaults to 1. "3.1.2" gives 3 and "4" gives 4. A value
                    // that does not parse, such as "x.1", throws, the error is logged, and the
                    // version stays 1.
                    int productMajorVersion = 1;
                    if (!String.IsNullOrWhiteSpace(pmExtension.Version))
                    {
                        try
                        {
                            if (pmExtension.Version.Contains('.'))
                            {
                                var versionSplit = pmExtension.Version.Split('.');
                                if (versionSplit.Any())
                                {
                                    productMajorVersion = Convert.ToInt32(versionSplit[0]);
                                }
                            }
                            else
                            {
                                productMajorVersion = Convert.ToInt32(pmExtension.Version);
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                        }
                    }
                    // Only a Licensing.Mode of "enforce", compared ignoring case, creates entries.
                    // Extensions in any other mode get no entry at all.
                    if (pmExtension.Licensing != null && !string.IsNullOrWhiteSpace(pmExtension.Licensing.Mode) && string.Compare(pmExtension.Licensing.Mode, "enforce", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        LicenseData licenseData = null;
                        if (certs.ContainsKey(tag))
                        {
                            licenseData = certs[tag];
                        }
                        else
                        {
                            // When no license is stored under the tag, one is generated: a
                            // no-trial license if NoTrial is set, otherwise a trial license. Its
                            // source hash string is ASCII-encoded and MD5-hashed into TrialHash,
                            // Key is set to null, and the license is saved. A later call therefore
                            // finds it in certs instead of generating another.
                            licenseData = pmExtension.NoTrial ?
                                LicenseValidator.GetNoTLicense(null, tag, productMajorVersion) :
                                LicenseValidator.GetTLicense(null, tag, productMajorVersion);
                            var hash = licenseData.GetSrcHashCode();
                            var provider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                            var encoder = new System.Text.ASCIIEncoding();
                            byte[] retVal = encoder.GetBytes(hash);
                            var hashedData = provider.ComputeHash(retVal, 0, retVal.Length);
                            licenseData.TrialHash = hashedData;
                            licenseData.Key = null;
                            DbManager.SaveLicense(tag, licenseData);
                        }

                        // If validation throws, continue skips this extension's group license as
                        // well.
                        try
                        {
                            var licenseCheckResult = new LicenseValidator().VerifyLicense(licenseData, productMajorVersion, tag);
                            var licenseMessages = LicenseValidator.GetMessages(licenseCheckResult);
                            var licenseMessage = licenseMessages != null && licenseCheckResult.Expired ? Resource.Error_LicenseExpired : licenseMessages.Title;
                            if (string.Compare(licenseData.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                            {
                                licenseMessage = string.Empty;
                            }
                            _licensesStatus[tag] = new LicenseStatus
                            {
                                LicenseDatas = licenseData,
                                Valid = licenseCheckResult.IsValid && !licenseCheckResult.IsFreeWareMode && !licenseCheckResult.Expired,
                                LicenseMessage = licenseMessage,
                                FreeWareMode = licenseCheckResult.IsFreeWareMode
                            };
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            continue;
                        }

                        // The group license follows the same lookup, generation and saving steps
                        // as the extension's license, under the "-DG" key.
                        if (pmExtension.GroupSettingsDefinition != null)
                        {
                            LicenseData licenseDataGr = null;
                            if (certs.ContainsKey(ruleGroupTag))
                            {
                                licenseDataGr = certs[ruleGroupTag];
                            }
                            else
                            {
                                licenseDataGr = pmExtension.NoTrial ?
                                    LicenseValidator.GetNoTLicense(null, ruleGroupTag, productMajorVersion) :
                                    LicenseValidator.GetTLicense(null, ruleGroupTag, productMajorVersion);
                                var hash = licenseDataGr.GetSrcHashCode();
                                var provider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                                var encoder = new System.Text.ASCIIEncoding();
                                byte[] retVal = encoder.GetBytes(hash);
                                var hashedData = provider.ComputeHash(retVal, 0, retVal.Length);
                                licenseDataGr.TrialHash = hashedData;
                                licenseDataGr.Key = null;
                                DbManager.SaveLicense(ruleGroupTag, licenseDataGr);
                            }
                            try
                            {
                                var licenseCheckResultGr = new LicenseValidator().VerifyLicense(licenseDataGr, productMajorVersion, ruleGroupTag);
                                var licenseMessagesGr = LicenseValidator.GetMessages(licenseCheckResultGr);
                                var licenseMessageGr = licenseMessagesGr != null && licenseCheckResultGr.Expired ? Resource.Error_LicenseExpired : licenseMessagesGr.Title;
                                if (string.Compare(licenseData.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                                {
                                    licenseMessageGr = string.Empty;
                                }
                                //Group rules remain the same
                                _licensesStatus[ruleGroupTag] = new LicenseStatus
                                {
                                    LicenseDatas = licenseDataGr,
                                    Valid = licenseCheckResultGr.IsValid && !licenseCheckResultGr.IsFreeWareMode && !licenseCheckResultGr.Expired,
                                    LicenseMessage = licenseMessageGr,
                                    FreeWareMode = licenseCheckResultGr.IsFreeWareMode
                                };
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            }
                        }
                    }
                }
                // Let's block a prohibited license keys like Free Licenses for a specific code which was in circulation
                foreach (var license in _licensesStatus)
                {
                    foreach (var key in RuleManager.ProhibitedKeys)
                    {
                        if (license.Value != null && license.Value.LicenseDatas != null && license.Value.LicenseDatas.Key != null && key.SequenceEqual(license.Value.LicenseDatas.Key))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Prohibited license was found.");
                            license.Value.Valid = false;
                            license.Value.LicenseMessage = "Invalid license";
                            license.Value.FreeWareMode = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when an entry exists under that exact key and is Valid. A missing
        /// entry reads as false.
        /// </summary>
        private bool HasValidLicense(string name)
        {
            lock (_sync)
            {
                if (LicensesStatus.ContainsKey(name) && LicensesStatus[name].Valid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The trial length in days that FirstTrialEnded compares against.
        /// </summary>
        private const int TrialPeriodDays = 25;

        /// <summary>
        /// Finds the earliest IssuedOn date among licenses issued to "Trial User", excluding the
        /// hybrid entry, and reports whether more than 25 days have passed since then. With no
        /// matching license, the start date stays at now and the result is false. A trial issued 30
        /// days ago gives true; one issued 20 days ago gives false.
        /// </summary>
        public bool FirstTrialEnded()
        {
            // Starts at now, so only dates earlier than now can become the start of the trial.
            var issueDate = DateTime.Now;
            lock (_sync)
            {
                foreach (var license in LicensesStatus)
                {
                    if (license.Key == "PM.Ext.MSHybrid")
                    {
                        /// If someone tries to escape tials like by using this extension
                        continue;
                    }
                    var status = license.Value;
                    DateTime dtTemp;
                    // IssuedOn must parse exactly as yyyy-MM-dd with the invariant culture; any
                    // other format is ignored. The parsed date is midnight, so the time of day
                    // adds fractional days.
                    if (status.LicenseDatas != null &&
                        !String.IsNullOrWhiteSpace(status.LicenseDatas.IssuedOn) &&
                        !String.IsNullOrWhiteSpace(status.LicenseDatas.IssuedTo) &&
                        status.LicenseDatas.IssuedTo == "Trial User" &&
                        DateTime.TryParseExact(status.LicenseDatas.IssuedOn, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtTemp))
                    {
                        if (dtTemp < issueDate)
                        {
                            issueDate = dtTemp;
                        }
                    }
                }
            }
            var pastTime = DateTime.Now - issueDate;
            // The test is strictly greater than 25. The current time of day counts, so 25 days and
            // a few hours already ends the trial.
            if (pastTime.TotalDays > TrialPeriodDays)
            {
                // Time has gone
                return true;
            }
            return false;
        }

        //should be called after having checked extensions are enabled or not, the latter may also set session tokens... updated afterwards
        public bool HasValidEssentialsLicense()
        {
            // Checks a single license entry by its exact key name.
            return HasValidLicense("Daltator Administrator | On-Prem Essentials");
        }
        /// <summary>
        /// Either of the two enterprise license names counts.
        /// </summary>
        public bool HasValidEnterpriseLicense()
        {
            return HasValidLicense("Cyverex Software | Administrator | Enterprise") ||
                   HasValidLicense("Daltator | Manage Protect Suite");
        }
        public bool HasValidOffice365License()
        {
            return HasValidLicense("Office365Ext");
        }
        public bool HasValidExchangeLicense()
        {
            return HasValidLicense("PM.Ext.ExchangeOnPrem");
        }
        /// <summary>
        /// FirstTrialEnded skips this same key, so a hybrid trial never decides when the trial
        /// period ends.
        /// </summary>
        public bool HasValidHybridLicense()
        {
            return HasValidLicense("PM.Ext.MSHybrid");
        }
        public bool HasValidADLicense()
        {
            return HasValidLicense("PM.Ext.AD");
        }
        public bool HasValidUtilsLicense()
        {
            return HasValidLicense("PM.Ext.Utils");
        }
        public bool HasValidDataAccessLicense()
        {
            return HasValidLicense("Cyverex Software | Administrator | DataAccess");
        }
        /// <summary>
        /// Two independent checks. A message matching IsCriticalError marks the session, and so
        /// does any entry in FatalErrors. Each check writes a warning to the event log before
        /// marking.
        /// </summary>
        public void RiseError(string errorMessage)
        {
            // Blank or whitespace messages never count as critical.
            if (!string.IsNullOrWhiteSpace(errorMessage) && IsCriticalError(errorMessage))
            {
                string msg = string.Format("Session was marked for re-creation. PID: {0}. Reason: {1}.", Process.GetCurrentProcess().Id, errorMessage);
                // The event text is cut to its first 16000 characters before it is written.
                if (msg.Length > 16000)
                {
                    msg = msg.Substring(0, 16000);
                }
                EventLog.WriteEntry(Resource.ServiceDisplayName, msg, EventLogEntryType.Warning, 998);
                MarkToDelete = true;
            }
            // Runs on every call while FatalErrors is non-empty, so the same fatal entries are
            // logged again each time.
            if (FatalErrors.Count > 0)
            {
                foreach (var e in FatalErrors)
                {
                    string msg = string.Format("Session was marked for re-creation. PID: {0}. Fatal reason: {1}.", Process.GetCurrentProcess().Id, e);
                    if (msg.Length > 16000)
                    {
                        msg = msg.Substring(0, 16000);
                    }
                    EventLog.WriteEntry(Resource.ServiceDisplayName, msg, EventLogEntryType.Warning, 998);
                }
                MarkToDelete = true;
            }
        }

        /// <summary>
        /// Clears only the flag; FatalErrors keeps its entries, so the next RiseError marks the
        /// session again.
        /// </summary>
        public void ResetError()
        {
            MarkToDelete = false;
        }

        public void MarkForDeletion()
        {
            MarkToDelete = true;
        }

        /// <summary>
        /// Runs the validation.
        /// </summary>
        public void ValidateSession()
        {
            // Counts toward the memory check first, so Service and credential-manager sessions are
            // counted too, even though they skip everything below.
            CheckForRestartOnMemoryUsage();

            if (InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.Service) || InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.SessionAsSimpleCredManager))
            {
                /// This function should be callled by external services with a new requested session having service flag off
                return;
            }

            try
            {
                // The command list is cleared so the validation script is the only command in this
                // Invoke.
                _ps.Commands.Clear();

                // Asks the host's PrivateData whether validation is needed. Only a single result
                // that is the bool false skips the check; true, no result, several results or a
                // non-bool result all lead to validation.
                var isValidateSessionReqScript = "(host).PrivateData.IsValidateSessionOnExpire()";

                var res = _ps.AddScript($"CyverexWriteLog('Validation started'); {isValidateSessionReqScript}; ").Invoke();

                _ps.Commands.Clear();

                if (res.Count == 1 && res[0].BaseObject is bool && (bool)res[0].BaseObject == false)
                {
                    PolicyManagerWindowsService.GetLog().Trace("SessionCache ValidateSession is not required");
                }
                else
                {
                    /// To make sure active connections wont be dropped on session build but
                    /// build a better session on request
                    if (Host != null &&
                        Host.SessionServers != null &&
                        Host.SessionServers.Any())
                    {
                        // Each server name is wrapped in single quotes with any embedded quote
                        // doubled, forming a PowerShell array literal. For example, srv'1 becomes
                        // 'srv''1'.
                        var servers = string.Join(",", Host.SessionServers.Select(t => string.Format("'{0}'", t?.Replace("'", "''"))).ToList());

                        // For each server without a session that is Opened and Available, the
                        // script writes an error to the error stream instead of throwing.
                        var script = $"@({servers}) | %{{$comp=$_; if( (Get-PSSession | ?{{$_.ComputerName -eq $comp -and $_.State -eq'Opened' -and $_.Availability -eq 'Available'}}).Count -eq 0){{ Write-Error 'Connection is broken' }} }}";

                        _ps.Commands.Clear();
                        // The error stream is cleared first so that only errors from this script
                        // can mark the session.
                        if (_ps.Streams.Error != null)
                        {
                            _ps.Streams.Error.Clear();
                        }
                        _ps.AddScript(script).Invoke();
                        _ps.Commands.Clear();
                        // A single broken server is enough to mark the whole session for deletion.
                        if (_ps.Streams.Error != null && _ps.Streams.Error.Count > 0)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("SessionCache ValidateSession>> Session is Invalid [Marked for Deletion]");
                            MarkForDeletion();
                        }
                    }

                    if (_ps.Streams.Error != null)
                    {
                        _ps.Streams.Error.Clear();
                    }

                    _ps.Commands.Clear();

                    // Removes sessions in the Broken, Closed or Disconnected state after the
                    // check, whether or not the session was marked.
                    _ps.AddScript("Get-PSSession | where {$_.State -eq 'Broken' -or $_.State -eq 'Closed' -or $_.State -eq 'Disconnected'} | Remove-PSSession").Invoke();
                    _ps.Commands.Clear();
                }
            }
            catch (Exception ex)
            {
                // The exception message goes through RiseError, so a message that IsCriticalError
                // matches also marks the session for deletion.
                PolicyManagerWindowsService.GetLog().Trace(ex, "SessionCache ValidateSession>>");
                RiseError(ex.Message);
            }
            PolicyManagerWindowsService.GetLog().Trace("SessionCache ValidateSession>>");
        }

        /// <summary>
        /// Updates the session servertopassword.
        /// </summary>
        public void UpdateSessionServertoPassword()
        {
            // Service and credential-manager sessions return early, matching ValidateSession.
            if (InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.Service) || InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.SessionAsSimpleCredManager))
            {
                /// This function should be callled by external services with a new requested session having service flag off
                return;
            }

            try
            {
                // Earlier errors are cleared so this script starts with an empty error stream.
                if (_ps.Streams.Error != null)
                {
                    _ps.Streams.Error.Clear();
                }
                _ps.Commands.Clear();
                // Collects the Name and ComputerName of each unique session that is Opened and
                // Available into an array of hashtables, and passes the array to the host's
                // UpdatePasswordSessionCache. With no such session, an empty array is passed.
                _ps.AddScript("(host).PrivateData.UpdatePasswordSessionCache( ((Get-PSSession | where {$_.State -eq'Opened' -and $_.Availability -eq 'Available'} | select Name,ComputerName -Unique) | %{$ret=@();}{if($_ -ne $Null){$ret+=@{'Name'=$_.Name;'ComputerName'=$_.ComputerName}}}{$ret}) )").Invoke();
                _ps.Commands.Clear();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SessionCache UpdateSessionServertoPassword>>");
            }
            PolicyManagerWindowsService.GetLog().Trace("SessionCache UpdateSessionServertoPassword>>");
        }

        /// <summary>
        /// Returns true only when the rule comes from the given extension and one of its categories
        /// is named TrialLicenseAllowedForHybrid. A null rule gives false.
        /// </summary>
        private static bool AllowToRunEvenNoLicense(PSQueryPolicyRule retPolicy, string tag)
        {
            if (retPolicy != null && retPolicy.SourceExtId == tag && retPolicy.Categories.Any())
            {
                if (retPolicy.Categories.Find(ct => ct.Name == "TrialLicenseAllowedForHybrid") != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when either enterprise license is valid and not freeware. Otherwise it
        /// returns true unless a valid, non-freeware Office365Ext entry exists that is neither a
        /// service-type license nor issued to "Trial User". The key is compared ignoring case.
        /// </summary>
        public bool IsOffice365InTrialMode()
        {
            lock (_sync)
            {
                var liceses = LicensesStatus;

                // A valid enterprise license ends the check at once, whatever the Office365Ext
                // entry holds.
                if (liceses.Where(z => z.Key == "Cyverex Software | Administrator | Enterprise" ||
                    z.Key == "Daltator | Manage Protect Suite").Any(x => x.Value.Valid && !x.Value.FreeWareMode))
                {
                    return false;
                }

                // With null license data, both conditions hold, because null is neither
                // LicenseForService nor equal to "Trial User". Such an entry counts as purchased
                // whenever it is Valid.
                return !liceses.Where(z => StringComparer.OrdinalIgnoreCase.Equals(z.Key, "Office365Ext") &&
                                          z.Value.LicenseDatas?.LicType is not LicenseType.LicenseForService &&
                                          !StringComparer.OrdinalIgnoreCase.Equals(z.Value.LicenseDatas?.IssuedTo, "Trial User"))
                    .Any(x => x.Value.Valid && !x.Value.FreeWareMode);
            }
        }

        /// <summary>
        /// Decides whether a rule may run under the current licenses. It reports this by throwing
        /// an exception with a license or disabled-extension message, and sets showFreeWareBanner
        /// when a freeware license is involved. The result is built from a mode flag for rules
        /// marked for hybrid trial, an enterprise check, a basic-license path when every license is
        /// freeware, and per-extension checks. A final check runs on every path and throws for
        /// disabled extensions that the rule uses.
        /// </summary>
        public void CheckLicenseInt(IDictionary<string, bool> extStatuses, List<PmExtension> pmExtModules, PSQueryPolicyRule retPolicy,
            HashSet<string> extUsedInRule, out bool showFreeWareBanner, bool isHybridWorkingMode)
        {
            Dictionary<string, HashSet<string>> extCommands;
            // extCommands is keyed by extension id. The checks below look only at its keys and its
            // count.
            RuleManager.GetLicensedExtensionCommands(pmExtModules, retPolicy, out extCommands, false);
            showFreeWareBanner = false;

            IDictionary<string, LicenseStatus> licenses = null;
            // Starts true. It turns false only for rules carrying the TrialLicenseAllowedForHybrid
            // category whose license conditions are met. When false, the whole main license block
            // is skipped.
            bool isRuleInMode2AndLicenseNotPresent = true;

            // Marks rules from either the exchange extension or the hybrid extension that carry
            // that category.
            bool isPs51ModeForRule = AllowToRunEvenNoLicense(retPolicy, "PM.Ext.ExchangeOnPrem") || AllowToRunEvenNoLicense(retPolicy, "PM.Ext.MSHybrid");

            if (isPs51ModeForRule)
            {
                // The flag is cleared when the hybrid license is valid. It is also cleared when
                // the rule is allowed for the exchange extension and that extension either has a
                // valid license or is listed as disabled (status false).
                if (isPs51ModeForRule && !(HasValidHybridLicense() || (AllowToRunEvenNoLicense(retPolicy, "PM.Ext.ExchangeOnPrem") && (HasValidExchangeLicense() || (extStatuses.ContainsKey("PM.Ext.ExchangeOnPrem") && !extStatuses["PM.Ext.ExchangeOnPrem"])))))
                {
                    // Otherwise, a rule allowed for the hybrid extension is still cleared when the
                    // Office365Ext license is valid or that extension is disabled. If neither
                    // holds, the flag stays true.
                    if (AllowToRunEvenNoLicense(retPolicy, "PM.Ext.MSHybrid") && (HasValidOffice365License() || (extStatuses.ContainsKey("Office365Ext") && !extStatuses["Office365Ext"])))
                    {
                        isRuleInMode2AndLicenseNotPresent = false;
                    }
                }
                else
                {
                    isRuleInMode2AndLicenseNotPresent = false;
                }
            }

            // Set when the rule uses any extension outside the enterprise plan. Such a rule then
            // goes through the checks below even when an enterprise license is valid.
            bool needToIgnoreEnt = false;
            foreach (var requiredServicePackExt in LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan)
            {
                if (extCommands.ContainsKey(requiredServicePackExt))
                {
                    needToIgnoreEnt = true;
                }
            }

            // Starts true but is set to false on every branch except the basic-license path, where
            // it is computed.
            bool isBasicLicensed = true;
            if (isRuleInMode2AndLicenseNotPresent)
            {
                //if not in Enterprise mode, go with the Basic flow
                if (!HasValidEnterpriseLicense() || needToIgnoreEnt)
                {
                    // Only rules that are not enabled in freeware mode are checked here; a
                    // freeware-enabled rule goes to the else branch, which sets isBasicLicensed
                    // false.
                    if (retPolicy == null || !retPolicy.EnabledInFreeWareMode)//also if there is no rule license is for sure not required...
                    {

                        // This block reads LicensesStatus while holding RuleManager.SyncObj.
                        lock (RuleManager.SyncObj)
                        {
                            licenses = LicensesStatus;
                            // Entries whose key contains "-DG" are ignored. If every remaining
                            // entry is freeware, including the case of no entries at all, the
                            // basic path applies; otherwise isBasicLicensed is false.
                            if (licenses.Where(x => !x.Key.Contains("-DG")).All(z => z.Value.FreeWareMode))
                            {
                                //Basic licench
                                bool basicLicenseGranted;
                                if (!retPolicy.EnabledInFreeWareMode)
                                {
                                    bool basicRuleChecked = false;
                                    // Only rules from the AD extension that are not self-service
                                    // view rules can be granted basic licensing.
                                    if (retPolicy.SourceExtId == "PM.Ext.AD" && !SharedGuids.SSViewsRules.Contains(retPolicy.RuleId))
                                    {
                                        // Self-service action rules are excluded, except the
                                        // change-my-password rule, which passes this test.
                                        if (!SharedGuids.SSActionsRules.Contains(retPolicy.RuleId) || retPolicy.RuleId == SharedGuids.SSChangeMyPassword)
                                        {
                                            if (!SharedGuids.DashboardRules.Contains(retPolicy.RuleId))    //There is no way, Dashboard must have the proper license only
                                            {
                                                // Among the remaining rules, non-dashboard rules
                                                // qualify when they are ADTriggers rules with an
                                                // empty template id, or when they are Command rules.
                                                basicRuleChecked = (retPolicy.SourceTemplateRuleId == Guid.Empty && retPolicy.Type == RuleTypeHandleEnum.ADTriggers) || (retPolicy.Type == RuleTypeHandleEnum.Command);
                                            }
                                        }
                                    }
                                    basicLicenseGranted = basicRuleChecked;
                                }
                                else
                                {
                                    basicLicenseGranted = true;
                                }
                                isBasicLicensed = basicLicenseGranted;
                            }
                            else
                            {
                                isBasicLicensed = false;
                            }

                            //skip it for a service which needs purchased extension anyway
                            if (HasValidEssentialsLicense() && retPolicy != null)
                            {
                                // A valid essentials license grants basic licensing to rules from
                                // the AD, exchange or utils extensions unless the rule is on the
                                // excluded list. This overrides the result above.
                                if (retPolicy.SourceExtId == "PM.Ext.AD" || retPolicy.SourceExtId == "PM.Ext.ExchangeOnPrem" || retPolicy.SourceExtId == "PM.Ext.Utils")
                                {
                                    if (!SharedGuids.ExcludedFromEssensials.Contains(retPolicy.RuleId))
                                    {
                                        isBasicLicensed = true; //Overwrites required services flag
                                    }
                                }
                            }

                            // Without basic licensing, each extension the rule uses is checked in
                            // turn. The first failing check throws.
                            if (!isBasicLicensed)
                            {
                                foreach (var cextCommands in extCommands)
                                {
                                    // An extension is checked when it lies outside the enterprise
                                    // plan, or when there is no valid enterprise license.
                                    if ((LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan.Contains(cextCommands.Key)) || !HasValidEnterpriseLicense())
                                    {
                                        //Skip the licensing evaluation for hybrid if trial period is not over and the user still does not have appropriate license
                                        if (!(cextCommands.Key == "PM.Ext.MSHybrid") || HasValidHybridLicense() || FirstTrialEnded())
                                        {

                                            ///Require the appropriate license for the target rule in any case. It does not matter if the DataAccess module API was used or not.
                                            if (FirstTrialEnded() && retPolicy != null)
                                            {
                                                ///Check if the target rule requies the DataAccess license
                                                if (DataAccessRulesAndCommands.RulesList.Contains(retPolicy.RuleId) || DataAccessRulesAndCommands.RulesList.Contains(retPolicy.SourceTemplateRuleId))
                                                {
                                                    // Once the trial has ended, a rule listed for data
                                                    // access, by its own id or its template id, needs
                                                    // the data-access license whichever extension is
                                                    // being checked.
                                                    if (!HasValidDataAccessLicense())
                                                    {
                                                        throw new Exception(string.Format(Resource.Error_InvalidLicenseDataAccess));
                                                    }
                                                }
                                            }

                                            // An extension with no license entry is skipped here,
                                            // so it never throws.
                                            if (licenses.ContainsKey(cextCommands.Key) && licenses[cextCommands.Key] != null)
                                            {
                                                //also if there is no rule license is for sure not required...
                                                string pmExtenstionName = string.Empty;
                                                var findPmExt = pmExtModules.Find(p => string.CompareOrdinal(p.Id, cextCommands.Key) == 0);
                                                if (findPmExt != null)
                                                {
                                                    pmExtenstionName = findPmExt.Name;
                                                }

                                                // Throws with the extension's display name and
                                                // license message when the entry is invalid and the
                                                // rule is not enabled in freeware mode. The name
                                                // stays empty when the id matches no loaded module.
                                                if (!licenses[cextCommands.Key].Valid && !retPolicy.EnabledInFreeWareMode)
                                                {
                                                    throw new Exception(string.Format(Resource.Error_InvalidLicense, pmExtenstionName, licenses[cextCommands.Key].LicenseMessage));
                                                }
                                                // A freeware entry that passed the validity check
                                                // only turns on the banner.
                                                if (licenses[cextCommands.Key].FreeWareMode)
                                                {
                                                    showFreeWareBanner = true;
                                                }
                                            }
                                        } //Skip the licensing evaluation for hybrid if trial period is not over
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        isBasicLicensed = false;
                    }
                }
                else
                {
                    isBasicLicensed = false;
                }
            }
            else
            {
                isBasicLicensed = false;
            }

            // When the rule uses no licensed commands, the banner still appears if any extension
            // used by the rule has a freeware entry. licenses is non-null only when the basic
            // block above ran.
            if (!isBasicLicensed && extCommands.Count == 0 && licenses != null)
            {
                foreach (var psEx in extUsedInRule)
                {
                    if (licenses.ContainsKey(psEx) && licenses[psEx].FreeWareMode)
                    {
                        showFreeWareBanner = true;
                    }
                }
            }

            // Runs on every non-basic path. It throws for an extension the rule uses that can be
            // disabled and has status false, except for the hybrid extension or when hybrid
            // working mode is on.
            if (!isBasicLicensed)
            {
                foreach (var pmExt in pmExtModules)
                {
                    if (extUsedInRule.Contains(pmExt.Id))
                    {
                        // An extension missing from extStatuses is treated as enabled.
                        if (pmExt.CanBeDisabled && extStatuses.ContainsKey(pmExt.Id) &&
                            !extStatuses[pmExt.Id] && !isHybridWorkingMode && pmExt.Id != "PM.Ext.MSHybrid")
                        {
                            throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, pmExt.Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether [is critical error] [the specified error message].
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>
        ///   <c>true</c> if [is critical error] [the specified error message]; otherwise, <c>false</c>.
        /// </returns>
        bool IsCriticalError(string errorMessage)
        {
            // require a new session to continue 
            bool isBadError = errorMessage.IndexOf("An error occurred during authentication", StringComparison.OrdinalIgnoreCase) >= 0   //Temp: dangerous as it could mask non temporary errors related to the user
                              || errorMessage.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0
                              || errorMessage.IndexOf("GetSteppablePipeline", StringComparison.OrdinalIgnoreCase) >= 0                                                                 //3rd party session related error
                              || errorMessage.IndexOf("'Session'", StringComparison.OrdinalIgnoreCase) >= 0                                                                           //3rd party session related error
                              || errorMessage.IndexOf("\"GetAuthHeader\"", StringComparison.OrdinalIgnoreCase) >= 0                                                                   //avoid session to be reused after disconnection from the endpoint
                              || errorMessage.IndexOf("\"AADSTS50173\"", StringComparison.OrdinalIgnoreCase) >= 0                                                                    //avoid session to be reused after disconnection from the endpoint
                              ;
            // Each pattern is a substring match that ignores case, so any text containing
            // "connection", such as "The remote connection was closed", counts as critical and
            // leads RiseError to mark the session.
            if (isBadError)
            {
                return true;
            }
            return false;
        }
    }
}
