/*
 * Part of the rule manager that keeps shared state and helpers: a report generator created on
 * first use, a module cache reloaded under a lock, static flags for the manager thread, IIS checks
 * for the admin web application, license checks, and migration of deprecated rules to their
 * replacements. MigrateRules reads rules from DbManager and pairs each chosen rule with the
 * deprecation record published by the loaded modules. It then builds a replacement through
 * MigrationManager, points rules that reference the old rule at the new one, and in Migration mode
 * writes both rules back, producing an HTML report as it goes. All three IIS helpers find the site
 * by DefaultWebSiteName and fall back to the site whose Id is 1.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.OAuth;
using Cyverex.Api.OAuth.Models;
using Cyverex.Api.WinAuth;
using Cyverex.License.Client;
using Cyverex.License.Common;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AppSec;
using Cyverex.PolicyManager.Common.Extensions.TrusteeAnalyzer;
using Cyverex.PolicyManager.Common.HealthMonitoring;
using Cyverex.PolicyManager.Common.Migrate;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.MsGraphWebService;
using Cyverex.PolicyManager.MigrateRules;
using Cyverex.PolicyManager.Telemetry;
using Cyverex.PolicyManager.Telemetry.Exceptions;
using Cyverex.Utils;
using log4net;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SQLite;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using SearchScope = System.DirectoryServices.Protocols.SearchScope;

namespace Cyverex.PolicyManager
{
    // Отвечает за выполнение правил и генерацию отчетов
    internal partial class RuleManager : IDisposable
    {
        private PSGenericSession _scopegenSession;
        private PSGenericSession _adHelperSession;

        private OUBrowserCacheInfo _ouBrowserCacheInfo;
        private SessionsManager _psSessionManager;

        public SessionsManager PsSessionManager => _psSessionManager;

        public static bool IgnoreAccessCheckToDo;

        public const int RequirePSVersion = 5;

        public const string CyverexRunRuleId = "CyverexRunRuleId";

        #region Loader
        /// <summary>
        /// Module cache keyed by string; GetModules replaces it wholesale on every call rather than
        /// filling it incrementally.
        /// </summary>
        private Dictionary<string, PmExtension> _dicModules;

        /// <summary>
        /// Static, so a single generator is shared by every instance; Reportgenerator creates it on
        /// first access and reuses it afterwards.
        /// </summary>
        private static ReportGenerator _reportGenerator;
        #endregion

        private PolicyPlanner _planner;
        private DbManager _dbManager;
        private PublicApiManager _apiManager;
        private TelemetryManager _telemetryManager;

        /// <summary>
        /// Virtual path of the admin web application under the site; the IIS helpers match it
        /// case-insensitively, and IsWindowsAuthEnabled appends it to the site name to form a
        /// configuration location path.
        /// </summary>
        internal const string ApplicationName = "/DaltatorWebAdmin";
        /// <summary>
        /// IIS site name tried first; when no site has this name, the helpers fall back to the site
        /// whose Id is 1.
        /// </summary>
        internal const string DefaultWebSiteName = "Default Web Site";
        private const int WarnExpirationDays = 15;

        private static Cyverex.Graph.Client.OData.Schema.ODataSchema _msGraphSchema;
        private static Cyverex.Graph.Client.OData.Schema.ODataSchema _guardianGraphSchema;

        /// <summary>
        /// Static synchronization objects shared by all threads of the service; the volatile flags
        /// below make a write from one thread visible to readers on another without a lock.
        /// </summary>
        public static Mutex OpenCloseConnectionLocker;
        public static AutoResetEvent ManagerThreadInformer;
        public static volatile bool ShouldanagerThreadStop;
        public static volatile bool PsWrongVersion;
        private RolesManager _roleManager;
        private static volatile bool _serviesInitialized;
        private Thread _executionPlanningManagerThread;

        /// <summary>
        /// Reloads the modules from the loader on every call, under SyncObj so concurrent callers
        /// do not swap the cache mid-read, and returns a new list of the values; callers such as
        /// MigrateRules therefore see the loader's current set.
        /// </summary>
        public List<PmExtension> GetModules()
        {
            lock (SyncObj)
            {
                _dicModules = _modulesLoader.GetModules();
                return _dicModules.Values.ToList();
            }
        }

        public List<AsyncWebResult> AsyncWebResults
        {
            get
            {
                return _asyncWebResults;
            }
        }

        public static ReportGenerator Reportgenerator
        {
            get
            {
                if (_reportGenerator == null)
                {
                    _reportGenerator = new ReportGenerator();
                }

                return _reportGenerator;
            }
        }

        public string GetXsltReport()
        {
            // Null asks the generator for its default template; GetCHXsltReport passes a named
            // template instead.
            return Reportgenerator.GetXslt(null);
        }

        public string GetCHXsltReport()
        {
            return Reportgenerator.GetXslt("CHReportTemplate.xslt");
        }

        public static Dictionary<Guid, RunInfo> CurrentRunningRulesInfo => _currentRunningRulesInfo;

        public static Mailer Mailer => _mailer;

        public Dictionary<string, LicenseStatus> LicensesStatus => _licensesStatus;

        public DbManager DbManager
        {
            get { return _dbManager; }
        }

        public PublicApiManager PublicApiManager
        {
            get { return _apiManager; }
        }

        internal TelemetryManager TelemetryManager => _telemetryManager;

        #region Internal

        /// <summary>
        /// Reads the HighPart and LowPart properties of a COM large-integer object through late
        /// binding and joins them into one 64-bit value; a null argument gives 0.
        /// </summary>
        private static Int64 ConvertADSLargeIntegerToInt64(Object adsLargeInteger)
        {
            if (null != adsLargeInteger)
            {
                Type type = adsLargeInteger.GetType();

                int hp = (int)type.InvokeMember("HighPart",
                                                System.Reflection.BindingFlags.GetProperty,
                                                null,
                                                adsLargeInteger,
                                                null);

                int lp = (int)type.InvokeMember("LowPart",
                                                System.Reflection.BindingFlags.GetProperty,
                                                null,
                                                adsLargeInteger,
                                                null);

                // The high part is shifted left by 32 bits (multiplied by 4294967296), and the low
                // part goes through uint first so a negative int is read as its unsigned bits.
                // Example: HighPart 1 and LowPart -1 give 4294967296 + 4294967295 = 8589934591.
                return ((Int64)hp * 4294967296) + (Int64)(uint)lp;
            }

            return 0;
        }

        /// <summary>
        /// True when the site found by name, or by Id 1, has at least one binding whose protocol is
        /// https; false when no site is found or the site has no bindings.
        /// </summary>
        private bool IsSLLEnabledOnCyverexWebSite()
        {
            bool retVal = false;
            using (ServerManager serverManager = new ServerManager())
            {
                Site defaultSite = serverManager.Sites[RuleManager.DefaultWebSiteName];

                if (defaultSite == null)
                {
                    // try site_id!==1 if Default web site is put in another web site
                    foreach (Site webSite in serverManager.Sites)
                    {
                        if (webSite.Id == 1)
                        {
                            defaultSite = webSite;
                            break;
                        }
                    }
                }

                if (defaultSite != null && defaultSite.Bindings != null && defaultSite.Bindings.Count > 0)
                {
                    foreach (Binding webSiteBinding in defaultSite.Bindings)
                    {
                        // The protocol comparison is exact and case-sensitive.
                        if (webSiteBinding.Protocol == "https")
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        #endregion

        /// <summary>
        /// Migrates each rule id in settings.ListToMigrate to the replacement named by its module's
        /// deprecation record. Ids with no stored rule or no deprecation record are logged and
        /// skipped without adding a result item. Result starts true, and per-item outcomes go into
        /// Items and the HTML report. Database writes happen only in Migration mode, and only when
        /// parameter migration reported no errors.
        /// </summary>
        public MigratResults MigrateRules(MigrateSettings settings, ExecutionOperationContext execContext)
        {
            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace($"MigrateRules | Mode:{settings.Mode} AddPrefix:{settings.AddPrefix} Prefix:{settings.Prefix} SaveReport:{settings.SaveReport} CreateDbBackup:{settings.CreateDbBackup} ReportPath:{settings.ReportPath}");
                foreach (var migItem in settings.ListToMigrate)
                {
                    PolicyManagerWindowsService.GetLog().Trace($"RuleId: {migItem}");
                }
            }

            MigratResults retVal = new MigratResults()
            {
                Result = true,
                ErrorDetails = String.Empty,
                Items = new List<MigrationData>(),
                PathToReport = String.Empty,
                ReportContent = String.Empty
            };

            // All rules are read once; the lookups below and MigrateParameters work against this
            // snapshot.
            var rulesFromDb = GetRulesList(true);
            List<DeprecatedRule> migrationList = new List<DeprecatedRule>();
            HashSet<Guid> allDeprecatedRuleIds = new HashSet<Guid>();
            // Any failure while reading modules is swallowed, leaving migrationList with whatever
            // was gathered before it, so later rules may be skipped as having no deprecation info.
            try
            {
                foreach (var module in GetModules())
                {
                    if (module.DeprecatedRules != null && module.DeprecatedRules.Count > 0)
                    {
                        foreach (var x in module.DeprecatedRules)
                        {
                            allDeprecatedRuleIds.Add(x.RuleId);
                        }
                        migrationList.AddRange(module.DeprecatedRules);
                    }
                }
            }
            catch (Exception)
            {
            }

            // The backup is taken before any rule is written, and it is taken in Testing mode too
            // if requested.
            if (settings.CreateDbBackup)
            {
                PolicyManagerWindowsService.GetLog().Trace($"[Create backup]");
                DbManager.BackupConfigDb();
            }

            List<MigrateReportItem> migrateReport = new List<MigrateReportItem>();

            MigrationManager migManager = new MigrationManager(this);

            foreach (var migItem in settings.ListToMigrate)
            {
                PolicyManagerWindowsService.GetLog().Trace($"[Migrate] RuleId:{migItem}");

                var rule = rulesFromDb.Find(r => r.RuleId == migItem);
                if (rule == null)
                {
                    PolicyManagerWindowsService.GetLog().Error($"[Not Found] RuleId:{migItem}");
                    continue;
                }

                // Works on a rule rebuilt from the stored rule's XML; the name, Enabled flag and
                // categories changed below start from the stored values.
                var migratedRule = PolicyRule.FromXml(rule.ToXml(false));

                // Deprecation records are matched by the template the rule was created from, not
                // by the rule's own id.
                var deprication = migrationList.Find(z => z.RuleId == migratedRule.SourceTemplateRuleId);
                if (deprication == null)
                {
                    PolicyManagerWindowsService.GetLog().Error($"Deprication Info [Not Found] RuleId:{migItem}");
                    continue;
                }

                // Folder is the rule's first label, or empty when the rule has no labels.
                MigrateReportItem migRep = new MigrateReportItem()
                {
                    SourceRuleId = migratedRule.RuleId.ToString(),
                    SourceRule = migratedRule.Name,
                    Folder = migratedRule.Labels != null && migratedRule.Labels.Count > 0 ? migratedRule.Labels[0] : String.Empty,
                    NewRule = String.Empty,
                    NewRuleId = String.Empty
                };

                MigrationData ms = new MigrationData();
                bool migratedWithErrors = false;

                // An empty MigrationRuleId means the template has no replacement; the else branch
                // records this as an error item.
                if (deprication.MigrationRuleId != Guid.Empty)
                {
                    // The cast expects every migrated rule to be a PSQueryPolicyRule; any other
                    // type throws here.
                    var newRule = migManager.CreateNewRule((PSQueryPolicyRule)migratedRule, settings.Mode, deprication.MigrationRuleId);
                    migRep.NewRule = newRule.Name;
                    migRep.NewRuleId = newRule.RuleId.ToString();

                    newRule.WhenCreated = DateTime.Now.ToLocalTime();
                    newRule.WhenUpdated = DateTime.Now.ToLocalTime();

                    // Creator and modifier are both set to the user who started the operation,
                    // with the SID string as the tag.
                    newRule.CreatorInfo = new CreatorInfo()
                    {
                        Type = CreatorIdentityTypeEnum.User,
                        DisplayName = execContext.InitiatorName,
                        Tag = execContext.InitiatorSid.ToString()
                    };

                    newRule.ModifyInfo = new CreatorInfo()
                    {
                        Type = CreatorIdentityTypeEnum.User,
                        DisplayName = execContext.InitiatorName,
                        Tag = execContext.InitiatorSid.ToString()
                    };

                    // newRule is passed by ref, so MigrateParameters may replace the object, and
                    // later reads use whatever it returns.
                    var copyResult = migManager.MigrateParameters(deprication, rulesFromDb, (PSQueryPolicyRule)migratedRule, ref newRule, out var migrateWarnings, out var migrateErrors);

                    var migrationErrors = migrateErrors;

                    ms.OldRuleId = migratedRule.RuleId;
                    ms.NewRuleId = newRule.RuleId;
                    ms.Result = copyResult;
                    ms.ErrorDetails = String.Empty;

                    // Errors take precedence over warnings. Any error gives Error status, with the
                    // errors joined by newlines. Warnings alone give Warning status with a
                    // bulleted HTML list and set migratedWithErrors, which later tags the new
                    // rule.
                    if (migrateErrors.Count > 0)
                    {
                        migRep.Status = Resource.Migration_Status_Error;
                        migRep.Message = String.Join("\n", migrateErrors);
                    }
                    else
                    {
                        migRep.Status = migrateWarnings.Count == 0 ? Resource.Migration_Status_Success : Resource.Migration_Status_Warning;
                        if (migrateWarnings.Count != 0)
                        {
                            migratedWithErrors = true;

                            string rpt = String.Join("<br/>", migrateWarnings.Select(a => "● " + a).ToList());
                            migRep.Message = String.Format(Resource.Migration_Status_MessagePartial, rpt);
                        }
                        else
                        {
                            migRep.Message = Resource.Migration_Status_MessageSuccess;
                        }
                    }

                    #region replace in other rules
                    bool addionalCategoriesNeeded = false;

                    // The prefix is applied only to the copy in memory; it reaches the database
                    // only through the UpdateRule call in Migration mode.
                    if (settings.AddPrefix && !String.IsNullOrWhiteSpace(settings.Prefix))
                    {
                        migratedRule.Name = settings.Prefix + migratedRule.Name;
                        migRep.SourceRule = migratedRule.Name;
                        addionalCategoriesNeeded = true;
                    }

                    // References to the old rule in other rules are pointed at the new id; the
                    // last argument is true in Testing mode or when parameter migration reported
                    // errors. Example of the UsedIn text built below: a rule labelled HR and named
                    // Sync becomes HR\Sync, an unlabelled one is just Sync, and the entries are
                    // joined by <br/>.
                    migManager.ReplaceInPostRules(migratedRule.RuleId, newRule.RuleId, out List<PSQueryPolicyRule> updatedRules, settings.Mode == MigrateModeEnum.Testing || migrationErrors.Count != 0);
                    if (updatedRules != null && updatedRules.Count > 0)
                    {
                        List<string> rl = new List<string>();
                        foreach (var rr in updatedRules)
                        {
                            String c = rr.Labels != null && rr.Labels.Count > 0 ? rr.Labels[0] : String.Empty;
                            if (!String.IsNullOrWhiteSpace(c))
                            {
                                c = c + @"\";
                            }

                            rl.Add(c + rr.Name);
                        }
                        migRep.UsedIn = String.Join("<br/>", rl);
                    }
                    #endregion


                    // Only an enabled new rule is marked; a disabled one leaves this column empty.
                    migRep.NewRuleSchedule = newRule.Enabled ? "Enabled" : String.Empty;

                    // In Testing mode everything below is skipped, so nothing is stored for this
                    // item.
                    if (settings.Mode == MigrateModeEnum.Migration)
                    {
                        if (migratedRule.Enabled)
                        {
                            migratedRule.Enabled = false;
                        }

                        // Migration mode always rewrites the old rule, because it is disabled and
                        // tagged below.
                        addionalCategoriesNeeded = true;

                        #region categories
                        if (migratedRule.Categories != null && migratedRule.Categories.Count > 0)
                        {
                            // Any earlier MigratedRuleId is removed first, so the category stays
                            // unique and points at the newest replacement.
                            migratedRule.Categories.RemoveAll(z => z.Name == "MigratedRuleId");
                            migratedRule.Categories.Add(new Category()
                            {
                                Name = "MigratedRuleId",
                                Value = newRule.RuleId.ToString()
                            });
                        }
                        else
                        {
                            migratedRule.Categories = new List<Category>() {
                                        new Category
                                        {
                                            Name = "MigratedRuleId",
                                            Value = newRule.RuleId.ToString()
                                        }
                                    };
                        }

                        // Reached only when there were warnings but no errors. It records on the
                        // new rule the source rule id and a compressed HTML report for this single
                        // item.
                        if (migratedWithErrors)
                        {
                            if (newRule.Categories == null)
                                newRule.Categories = new List<Category>();

                            newRule.Categories.RemoveAll(z => z.Name == "MigratedWithErrors");
                            newRule.Categories.Add(new Category()
                            {
                                Name = "MigratedWithErrors",
                                Value = bool.TrueString
                            });

                            newRule.Categories.RemoveAll(z => z.Name == "MigratedFromSourceRuleId");
                            newRule.Categories.Add(new Category()
                            {
                                Name = "MigratedFromSourceRuleId",
                                Value = migratedRule.RuleId.ToString()
                            });

                            newRule.Categories.RemoveAll(z => z.Name == "MigratedRepoprt");
                            // This report holds only the current item, unlike the cumulative
                            // report built after the branch.
                            var rpt = migManager.GetReportHTML(new List<MigrateReportItem> { migRep });
                            newRule.Categories.Add(new Category()
                            {
                                Name = "MigratedRepoprt",
                                Value = Compress.GetZipContent(rpt)
                            });

                        }
                        #endregion

                        // Errors block both writes, so neither the disabled old rule nor the new
                        // rule is stored; when there are no errors, the old rule is updated before
                        // the new rule is added.
                        if (migrationErrors.Count == 0)
                        {
                            if (addionalCategoriesNeeded)
                            {
                                DbManager.UpdateRule(migratedRule.RuleId.ToString(), migratedRule.ToXml(false));
                            }
                            DbManager.AddRule(newRule.RuleId.ToString(), newRule.ToXml(false));
                        }
                    }
                }
                else
                {
                    // With no replacement, the error message includes the deprecation tips when
                    // there are any.
                    var em = String.IsNullOrWhiteSpace(deprication.Tips) ? Resource.Migration_Error_NoDirectReplacement : String.Format(Resource.Migration_Error_NoDirectReplacement_Format, deprication.Tips);
                    migRep.Status = Resource.Migration_Status_Error;
                    migRep.Message = em;

                    ms.OldRuleId = migratedRule.RuleId;
                    ms.NewRuleId = Guid.Empty;
                    ms.Result = false;
                    ms.ErrorDetails = em;
                }

                // Every processed item is added, and then the full report is rebuilt from all
                // items so far, so ReportContent holds the cumulative report after the last item.
                retVal.Items.Add(ms);
                migrateReport.Add(migRep);
                var html = migManager.GetReportHTML(migrateReport);
                retVal.ReportContent = html;

                // When requested, the cumulative report is written after each item. The file name
                // carries the current time to the second, as year-month-day_hour_minute_second
                // with two-digit fields; a blank ReportPath uses a fixed default folder.
                if (settings.SaveReport && !String.IsNullOrWhiteSpace(html))
                {
                    try
                    {
                        DateTime now = DateTime.Now;
                        string nowstr = $"{(now.Year <= 1 ? 1111 : now.Year)}-{now.Month.ToString("00")}-{now.Day.ToString("00")}_{now.Hour.ToString("00")}_{now.Minute.ToString("00")}_{now.Second.ToString("00")}";
                        string path = String.IsNullOrWhiteSpace(settings.ReportPath) ? @"C:\ProgramData\Cyverex Software\AdminAssistant\Reports" : settings.ReportPath;
                        // Trailing backslashes are trimmed so that exactly one separator comes
                        // before the file name.
                        path = path.TrimEnd(new char[] { '\\' });
                        path = path + @"\RuleMigrationReport_" + nowstr + ".html";

                        PolicyManagerWindowsService.GetLog().Trace("Write report to " + path);
                        // Write the file into the folder.
                        File.WriteAllText(path, html, Encoding.Unicode);

                        retVal.PathToReport = path;
                    }
                    catch (Exception e)
                    {
                        // A failed write is only logged; PathToReport keeps its previous value and
                        // migration continues with the next item.
                        PolicyManagerWindowsService.GetLog().Error(e, "[Write report]");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// True only when the application at ApplicationName on the found site runs in a pool whose
        /// managed pipeline mode is Integrated. A missing site, application or pool, or any
        /// exception, gives false.
        /// </summary>
        private static bool IsWebApplicationHasIntegratedPipelineMode()
        {
            bool retVal = false;
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Site defaultSite = serverManager.Sites[RuleManager.DefaultWebSiteName];
                    if (defaultSite == null)
                    {
                        // try site_id!==1 if Default web site is put in another web site
                        foreach (var webSite in serverManager.Sites)
                        {
                            if (webSite.Id == 1)
                            {
                                defaultSite = webSite;
                                break;
                            }
                        }
                    }

                    string appPoolName = null;
                    if (defaultSite != null)
                    {
                        foreach (var a in defaultSite.Applications)
                        {
                            if (String.Compare(a.Path, RuleManager.ApplicationName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                appPoolName = a.ApplicationPoolName;
                                break;
                            }
                        }
                    }


                    // With no matching application, appPoolName stays null, no pool name equals
                    // it, and the result is false.
                    var webApplicationAppPool = serverManager.ApplicationPools.FirstOrDefault(a => String.Equals(a.Name, appPoolName, StringComparison.OrdinalIgnoreCase));
                    retVal = webApplicationAppPool != null && webApplicationAppPool.ManagedPipelineMode == ManagedPipelineMode.Integrated;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "Is Application has integrated pipeline mode");
            }

            return retVal;
        }


        /// <summary>
        /// True only when the Windows authentication section for the site's application has both
        /// enabled and useKernelMode set. Exceptions are logged at trace level and give false; this
        /// includes the case of a missing site, whose Name is read below.
        /// </summary>
        private static bool IsWindowsAuthEnabled()
        {
            bool retVal = false;
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    // Look for the name of the default web site.
                    Site defaultSite = serverManager.Sites[RuleManager.DefaultWebSiteName];
                    if (defaultSite == null)
                    {
                        // try site_id!==1 if Default web site is put in another web site
                        foreach (var webSite in serverManager.Sites)
                        {
                            if (webSite.Id == 1)
                            {
                                defaultSite = webSite;
                                break;
                            }
                        }
                    }

                    // The location path is the site name followed directly by ApplicationName,
                    // which begins with a slash.
                    var authenticationSection = GetConfigSection(serverManager.GetApplicationHostConfiguration(),
                                                                 "system.webServer/security/authentication/windowsAuthentication",
                                                                 defaultSite.Name + ApplicationName);
                    return authenticationSection != null && (bool)authenticationSection["enabled"] && (bool)authenticationSection["useKernelMode"];
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, nameof(IsWindowsAuthEnabled));
            }

            return retVal;
        }

        /// <summary>
        /// Returns the named section for a location, maps one specific HResult to null so that
        /// IsWindowsAuthEnabled reports false, and rethrows any other error.
        /// </summary>
        private static ConfigurationSection GetConfigSection(Configuration config, string name, string locationPath)
        {
            try
            {
                return config.GetSection(name, locationPath);
            }
            catch (System.Exception ex)
            {
                if (ex.HResult == -2147023728)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// True when no license is both valid and outside freeware mode, including when there are
        /// no licenses at all.
        /// </summary>
        public bool ProblemWithLicense()
        {
            return !GetLicensesInfo().Any(l => l.Valid && !l.FreeWareMode);
        }
        
        // Проверяем что срок действия лицезии заканчивается не раньше, чем через days
        private bool LicenseGoingToExpire(int days, out int expInDays)
        {
            // expInDays ends as the fewest positive whole days left among valid time-limited or
            // trial licenses that expire within the window, or 0 if none qualifies.
            expInDays = 0;
            var lic = GetLicensesInfo();
            bool valid = false;

            bool haveExpired = false;
            bool ess = false;
            bool haveExpiredTL = false;
            bool haveExpiredTrial = false;
            bool isTrial = false;
            bool retVal = false;


            // pt is the end of the window; a license dated before it either expires within days
            // from now or has already expired.
            DateTime pt = DateTime.Now.AddDays(days);
            foreach (var info in lic)
            {
                if (info.Valid && info.LicenseType == "Perpetual")
                {
                    valid = true;
                }

                // Only valid TimeLimited or Trial licenses with an Expired value are examined. The
                // value must be in yyyy-MM-dd form; a parse failure is logged and that license is
                // ignored.
                if (info.Valid && (info.LicenseType == "TimeLimited" || info.LicenseType == "Trial") &&
                                  !String.IsNullOrWhiteSpace(info.Expired))
                {
                    try
                    {
                        DateTime expired = DateTime.ParseExact(info.Expired, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        if (pt > expired)// if difference is less than days
                        {
                            var diff = (expired - DateTime.Now);
                            // Whole days are truncated and negative values clamped to 0, so a
                            // license expiring later today or already past does not change
                            // expInDays. Example: with days 15 and an expiry 10.6 days away,
                            // leftDays is 10.
                            int leftDays = Math.Max((int)diff.TotalDays, 0);
                            if (leftDays > 0)
                            {
                                if (leftDays < expInDays || expInDays == 0)
                                    expInDays = leftDays;
                            }

                            // ess marks a license for one of the two listed extension names that
                            // expires inside the window.
                            if (info.ExtName == "Cyverex Software | Administrator | Enterprise" || info.ExtName == "Daltator | Manage Protect Suite")
                            {
                                ess = true;
                            }

                            if (info.LicenseType == "TimeLimited")
                            {
                                haveExpiredTL = true;
                            }

                            if (info.LicenseType == "Trial")
                            {
                                haveExpiredTrial = true;
                            }
                        }
                        else
                        {
                            // Outside the window, a listed extension sets haveExpired and a
                            // TimeLimited license sets isTrial.
                            if (info.ExtName == "Cyverex Software | Administrator | Enterprise" || info.ExtName == "Daltator | Manage Protect Suite")
                            {
                                haveExpired = true;
                            }

                            if (info.LicenseType == "TimeLimited")
                            {
                                isTrial = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, nameof(LicenseGoingToExpire));
                    }
                }
            }

            // A valid Perpetual license makes the result false. Otherwise, if a listed extension
            // was seen on either side of the window, the result is whether one fell inside.
            // Otherwise, if a TimeLimited license was seen either way, the result is whether one
            // fell inside; failing that, it is whether a Trial fell inside. Example: no Perpetual
            // license and one TimeLimited license for another extension expiring in 10 days, with
            // days 15, gives true and expInDays 10.
            if (valid || haveExpired || ess || haveExpiredTL || isTrial)
            {
                if (valid)
                    return false;

                if (haveExpired || ess)
                    return ess;

                return haveExpiredTL;
            }

            retVal = haveExpiredTrial;

            return retVal;
        }
    }
}
