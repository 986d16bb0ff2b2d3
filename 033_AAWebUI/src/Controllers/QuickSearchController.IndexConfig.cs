/*
 * Builds a JavaScript configuration script for the web portal by filling ViewBag with values from
 * the server connection, the signed-in identity and embedded resources, then rendering them
 * through JavaScriptFromView. The request runs inside an Impersonate session that is begun first
 * and ended in the finally block. Most sections write a safe default into ViewBag, then overwrite
 * it only if their own server call and serialization succeed, so a failing section leaves an empty
 * "[]" or "{}" rather than breaking the script. JSON strings are escaped so they can be embedded
 * as single-quoted JavaScript literals. Time-saving dashboard series are built only for general
 * administrators, and a failed rules-and-commands lookup resets most outputs to empty.
 */
using AAWebUI.Infrastructure;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;
using Cyverex.PolicyManager.Common.Security.AzureStuff;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Win32;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        /// <summary>
        /// Served as "index-config.js" through ActionName, so the page can load it as a script URL.
        /// Control flow: an unauthenticated user gets a 401 after logoff; any other outcome,
        /// including an unexpected exception, still renders the script with whatever ViewBag holds,
        /// with ServerError set when something failed.
        /// </summary>
        [HttpGet]
        [ActionName("index-config.js")]
        public ActionResult IndexConfig()
        {
            // These text placeholders are set before anything can throw, so the outer catch still
            // renders a script with defined values. A single space rather than an empty string is
            // the "nothing to show" value used throughout.
            ViewBag.ModuleVersion = ModuleVersion;
            ViewBag.UnsupportedBrowsersText = " ";
            ViewBag.UserResetPasswordDescription = " ";
            ViewBag.SetMyProfileAndPassword = " ";
            // HttpResponse.AppendToLog adds these markers to the web server's log entry for this
            // request. The paired Begin/End entries with microsecond UTC timestamps let slow
            // sections be timed.
            Response.AppendToLog("[CyverexInfo]-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
            // The impersonation object is created outside the try so the finally block can always
            // call End on it, including after the early 401 return.
            Impersonate imp = new Impersonate();
            // The auth method is read once here and later picks how the current login and user
            // name are derived. The out value is discarded.
            var authMethod = AppSettings.GetAuthMethod(out var _);
            try
            {
                // Begin returns false when the user cannot be established. The code treats that as
                // a signal to send the user back to login.
                bool retToLogin = imp.Begin();

                if (!retToLogin)
                {
                    Response.AppendToLog(string.Format("[CyverexError]Index retToLogin == false"));

                    // LoginID is escaped for a single-quoted JavaScript string, and an empty
                    // string is used when UInfo or its LoginId is null, so the 401 path never
                    // dereferences null.
                    ViewBag.LoginID = EscapeSingleQuote(
                        (imp.UInfo == null || imp.UInfo.LoginId == null) ? string.Empty : imp.UInfo.LoginId);

                    // The session is logged off before the 401 is returned so the next request
                    // starts a fresh sign-in. The finally block still runs imp.End after this
                    // return.
                    Logoff(Session, Request, Response);
                    return new HttpUnauthorizedResult();
                }

                // Empty-array defaults that later sections replace only on success.
                ViewBag.TicketsEnabled = "[]";
                ViewBag.CustomMessages = "[]";
                var communicationMgr = CommunicationMgr.GetCommunicationManager(true);
                // Replication role defaults to 0. Any exception from the settings call is
                // swallowed, so an unreachable or unconfigured replication setup still yields 0
                // instead of failing the script.
                int replicationRole = 0;
                try
                {
                    var repl = communicationMgr.GetReplicationSettings();
                    if (repl != null)
                    {
                        replicationRole = (int) repl.ReplicationRole;
                    }
                }
                catch (Exception)
                {
                }

                ViewBag.ServerReplsStatus = replicationRole;

                // The web settings object is dereferenced without a null check from here on. It
                // supplies the custom messages, the double-click flag, the logo, the auth method
                // and the time-saving flag.
                var wpSettings = communicationMgr.GetWebSettings();
                if (wpSettings.CustomMessages != null && wpSettings.CustomMessages.Count > 0)
                {
                    try
                    {
                        // Custom messages are serialized only when the list has entries; otherwise
                        // the "[]" default set above stays. Single quotes are escaped so the JSON
                        // fits inside a single-quoted script string.
                        var strMsgs = JsonConvert.SerializeObject(wpSettings.CustomMessages, Formatting.None);
                        ViewBag.CustomMessages = strMsgs.Replace("'", "\\'");
                    }
                    catch (Exception e)
                    {
                        Response.AppendToLog(string.Format("[CyverexError]CustomMessages: {0}", e.Message));
                    }
                }

                ViewBag.EnableDoubleClick = wpSettings.EnableDoubleClick;

                // FillLogo receives the same settings object, so the logo reflects the same
                // settings snapshot as the rest of this script.
                FillLogo(wpSettings);

                //Welcome
                string currentLogin = string.Empty;

                Response.AppendToLog("[CyverexInfo]useOffice365Auth-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // For O365 and AzureWin logins, the login key, display name and UPN come from the
                // principal's claims. UpnName is set only when a non-blank UPN exists, so the view
                // may not find it at all.
                if (authMethod == AuthMethod.O365 || authMethod == AuthMethod.AzureWin)
                {
                    currentLogin = imp.Principal?.Id();
                    ViewBag.UserName = imp.Principal?.DisplayName();
                    string upn = imp.Principal?.Upn();
                    if (!string.IsNullOrWhiteSpace(upn))
                    {
                        ViewBag.UpnName = upn;
                    }
                }
                else
                {
                    // Windows-style logins use the Windows identity: the name becomes UserName and
                    // the SID string becomes the login key used for preference lookups. With no
                    // identity, UserName is empty and currentLogin stays empty, which skips
                    // preferences later.
                    WinIdentity winId = imp.Principal?.GetWinIdentity();
                    if (winId != null)
                    {
                        ViewBag.UserName = ((ClaimsIdentity) winId).Name;
                        currentLogin = winId.Sid?.ToString();
                    }
                    else
                    {
                        ViewBag.UserName = string.Empty;
                    }

                    // Enrollment is checked only on this non-cloud branch. On the O365/AzureWin
                    // branch this ViewBag entry is never set here.
                    ViewBag.UserWasEnrolledInSS =IsUserEnrolled();
                }

                Response.AppendToLog("[CyverexInfo]GetParameterContent-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                ViewBag.UserPreference = "[]";

                //#HCP
                string hcpDescribeStr = String.Empty;
                // Collects the GUIDs of published web queries, which are passed into
                // GetSearchRulesAndCommandsDefinition below. Duplicates collapse because this is a
                // set.
                HashSet<Guid> publishedWebQueries = new HashSet<Guid>();

                #region GetInfo from Server
                try
                {
                    //GetInfo from Server
                    hcpDescribeStr = communicationMgr.GetParameterContent("GetResetPasswordDescription");
                    // The reset-password description is assigned before this second call. If this
                    // fetch or a Guid.Parse throws, the description is kept, and any GUIDs already
                    // added stay in the set. Example: "a,b,bad" keeps the entries parsed before
                    // "bad" and then logs the FormatException.
                    string publishedWebQueriesStr = communicationMgr.GetParameterContent("GetPublishedWebQueries");
                    if (!string.IsNullOrWhiteSpace(publishedWebQueriesStr))
                    {
                        foreach (string id in publishedWebQueriesStr.Split(','))
                        {
                            publishedWebQueries.Add(Guid.Parse(id));
                        }
                    }
                }
                catch (Exception e)
                {
                    Response.AppendToLog(string.Format("[CyverexError]GetResetPasswordDescription: {0}", e.Message));
                }
                #endregion GetInfo from Server

               // Column preferences are looked up by login key. An empty key, which happens when
               // no identity was found, leaves UserPreference as "[]".
               if (!string.IsNullOrWhiteSpace(currentLogin))
                {
                    try
                    {
                        var userColumnPref = new List<WebUserPerference>();
                        var wsettings = communicationMgr.GetUserPreferences(currentLogin, "WebQueryColumns");
                        if (wsettings != null && wsettings.Count > 0)
                        {
                            foreach (var item in wsettings)
                            {
                                string strSettings = item.settings;
                                if (!string.IsNullOrWhiteSpace(strSettings))
                                {
                                    // Double quotes inside each raw settings string are
                                    // backslash-escaped before the list is serialized as JSON. The
                                    // string then survives being embedded with its quotes escaped
                                    // again by the serializer.
                                    strSettings = strSettings.Replace("\"", "\\\"");
                                }

                                userColumnPref.Add(new WebUserPerference()
                                {
                                    id = item.id, targetId = item.targetId,
                                    settings = strSettings,
                                    tag = item.tag, type = item.type
                                });
                            }

                            // UserPreference is replaced only when the server returned at least
                            // one item. An empty result leaves "[]".
                            var strSettContent = JsonConvert.SerializeObject(userColumnPref, Formatting.None);
                            ViewBag.UserPreference = strSettContent.Replace("'", "\\'");
                        }
                    }
                    catch (Exception e)
                    {
                        Response.AppendToLog(string.Format("[CyverexError]GetUserPreferences: {0}", e.Message));
                    }
                }

                // The description is flattened to one line by dropping CR and LF, because a raw
                // line break would end a single-quoted JavaScript string. A null description stays
                // null through the ?. chain and falls into the blank branch.
                var wrapedHcpDescribeStr = hcpDescribeStr?.Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
                if (string.IsNullOrWhiteSpace(wrapedHcpDescribeStr))
                {
                    wrapedHcpDescribeStr = " ";
                }
                else
                {
                    // The class attribute quotes are written as \' because the whole HTML snippet
                    // is placed inside a single-quoted JavaScript string. Example: "Call x"
                    // becomes <div class=\'text-left\'>Call x</div>.
                    wrapedHcpDescribeStr = string.Format("<div class=\\'text-left\\'>{0}</div>", wrapedHcpDescribeStr);
                }
                ViewBag.UserResetPasswordDescription = wrapedHcpDescribeStr;

                if (imp.UInfo != null)
                {
                    // Backslashes are escaped before quotes, and the order matters. Example: a\b'c
                    // becomes a\\b'c and then a\\b\'c. Reversing the two steps would turn the \
                    // added for the quote into \\ and leave the quote unescaped.
                    ViewBag.DisplayUserName =
                        (!string.IsNullOrWhiteSpace(imp.UInfo.DisplayName))
                            ? imp.UInfo.DisplayName.Replace("\\", "\\\\").Replace("'", "\\'")
                            : string.Empty;                                        

                    // When UInfo has no display name, the identity-derived UserName is used
                    // instead, escaped the same way. If both are blank, DisplayUserName stays
                    // empty.
                    if (string.IsNullOrWhiteSpace(ViewBag.DisplayUserName) && !string.IsNullOrWhiteSpace(ViewBag.UserName))
                    {
                        ViewBag.DisplayUserName = ViewBag.UserName.Replace("\\", "\\\\").Replace("'", "\\'");
                    }                            

                    // LoginId is escaped with the same backslash-then-quote order.
                    ViewBag.LoginId =
                        (!string.IsNullOrWhiteSpace(imp.UInfo.LoginId))
                            ? imp.UInfo.LoginId.Replace("\\", "\\\\").Replace("'", "\\'")
                            : string.Empty;
                }
                else
                {
                    // Put here only for finding why null, #7288
                    Response.AppendToLog(string.Format("[CyverexError]Index-imp.UInfo == 0"));
                }

                // "\\n" puts a literal backslash-n into the string, which becomes a line break
                // once the script's string literal is parsed, giving a multi-line tooltip of
                // server and version.
                ViewBag.VersionTitle = "\\nServer: " + GetFQDN() + "\\nVersion: " + GetVersion();
                ViewBag.ProductVersion = GetVersion();
                ViewBag.Server = GetFQDN();
                ViewBag.SSEnabled = false;

                // Dashboard series start empty. They are filled only inside the general-admin
                // branch, so other users get "[]" for every series and 0 for the totals.
                var ttDailyTs = new List<DashboardTimeSaveDataHolder>();
                var monthly = new List<DashboardTimeSaveDataHolder>();
                var monthlyAuto = new List<DashboardTimeSaveDataHolder>();
                var monthlySimp = new List<DashboardTimeSaveDataHolder>();
                var monthlySS = new List<DashboardTimeSaveDataHolder>();
                var dailyTs = new List<DashboardTimeSaveDataHolder>();
                var dailyTsAuto = new List<DashboardTimeSaveDataHolder>();
                var dailyTsSimp = new List<DashboardTimeSaveDataHolder>();
                // Running sums of minutes over the last seven days of the fourteen-day loop below,
                // one per report source.
                int totalSavedTime = 0;
                int autoSavedTime = 0;
                int simpSavedTime = 0;

                // JSON placeholders for the sections below. Objects default to "{}" and lists to
                // "[]".
                ViewBag.AttrPoliciesInformation = "{}";
                ViewBag.ScopesInformation = "[]";
                ViewBag.UserChangeHistory = "[]";
                ViewBag.ProfileGeneral = "{}";
                ViewBag.JsonProfiles = "[]";
                // Ticket integration is passed to the rules lookup and defaults to false if no web
                // settings exist.
                var winIntegration = wpSettings?.ShowTicket ?? false;

                Response.AppendToLog("[CyverexInfo]GetSearchRulesAndCommandsDefinition-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // This call supplies the ticket repositories, the flag list, the commands
                // available in the user's role and the safe actions used by the sections below.
                // Its Key reports success and its Value holds the error text; the discarded out
                // parameter is unused here.
                var retVal = GetSearchRulesAndCommandsDefinition(imp, wpSettings.AuthMethod, winIntegration,
                    out var ticketRepositories, out var ticketsenable, out var inRoleAvailableCommands, out var safeActions,out _,publishedWebQueries);
                // Builds a JavaScript array literal of single-quoted GUID strings. Example: two
                // repositories g1, g2 give ['g1','g2']. A comma is written before each entry other
                // than the first.
                if (ticketRepositories.Count > 0)
                {
                    var builder = new StringBuilder();
                    builder.Append("[");
                    foreach (var guid in ticketRepositories)
                    {
                        if (guid != ticketRepositories[0]) builder.Append(',');
                        builder.Append($"'{guid}'");
                    }

                    builder.Append("]");
                    ViewBag.TicketsEnabled = builder.ToString();
                }


                // A failed lookup is only logged here. The script still builds the remaining data,
                // and the cleanup block near the end blanks most of it afterwards.
                if (!retVal.Key)
                {
                    Response.AppendToLog(string.Format("[CyverexError]Index-GetSearchRulesAndCommandsDefinition: {0}",
                        retVal.Value));
                }

                try
                {
                    #region Scopes

                    Response.AppendToLog("[CyverexInfo]GetScopesLimitInfo-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    try
                    {
                        // Each inner section has its own try, so a scopes failure is logged and
                        // leaves "[]" while the attribute policies and profiles below still run.
                        var cmResult = communicationMgr.GetScopesLimitInfo();
                        var scopesLimitInfoStr = JsonConvert.SerializeObject(cmResult, Formatting.None);

                        // Existing single quotes are escaped first and only then are JSON double
                        // quotes turned into single quotes, so the converted quotes are not
                        // escaped. Example: {"a":"it's"} becomes {"a":"it\'s"} and then
                        // {'a':'it\'s'}.
                        string wrapedScopesLimitInfoStr = scopesLimitInfoStr.Replace("'", "\\'").Replace("\"", "'");
                        if (!string.IsNullOrWhiteSpace(wrapedScopesLimitInfoStr))
                        {
                            ViewBag.ScopesInformation = wrapedScopesLimitInfoStr;
                        }
                    }
                    catch (Exception ex)
                    {
                        Response.AppendToLog(string.Format("[CyverexError]Index-GetScopesLimitInfo {0}", ex.Message));
                    }

                    #endregion Scopes

                    #region inRoleAvailableCommands=>attrPolicies  

                    Response.AppendToLog("[CyverexInfo]BuildAttrPolicyFullTable-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // The attribute-policy table is built from the commands available in the role
                    // and the safe actions returned by the rules lookup. Null properties are
                    // dropped during serialization to keep the embedded script smaller.
                    var attrPolicies =
                        BuildAttrPolicyFullTable(communicationMgr, inRoleAvailableCommands, safeActions);
                    Response.AppendToLog("[CyverexInfo]BuildAttrPolicyFullTable-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    var attrPoliciesStr = JsonConvert.SerializeObject(attrPolicies, Formatting.None,
                        new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore});
                    Response.AppendToLog("[CyverexInfo]SerializeObject-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    string wrappedAttrPoliciesInformation = attrPoliciesStr.Replace("'", "\\'").Replace("\"", "'");

                    if (!string.IsNullOrWhiteSpace(wrappedAttrPoliciesInformation))
                    {
                        ViewBag.AttrPoliciesInformation = wrappedAttrPoliciesInformation;
                    }

                    // The length is logged after the wrapped string is built. This line is reached
                    // even when the string is blank, because the blank check above only guards the
                    // ViewBag assignment.
                    Response.AppendToLog(
                        $"[CyverexInfo]AttrPoliciesInformation.Length: {wrappedAttrPoliciesInformation.Length}");

                    #endregion inRoleAvailableCommands=>attrPolicies    

                    #region ProfilesForLicense

                    Response.AppendToLog("[CyverexInfo]BuildProfiles-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // The license profile settings and the profile list are serialized and wrapped
                    // in the same way as the attribute policies, each keeping its "{}" or "[]"
                    // default when the result is blank.
                    var lpGeneralSettings = communicationMgr.GetLicenseProfilesGeneralSettings();
                    List<LicenseProfileData> lpList = communicationMgr.GetLicenseProfiles();
                    string lpGeneralSettingsStr = JsonConvert.SerializeObject(lpGeneralSettings, Formatting.None,
                        new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore});
                    string lpListStr = JsonConvert.SerializeObject(lpList, Formatting.None,
                        new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore});

                    string wraplpGeneralSettingsStr = lpGeneralSettingsStr.Replace("'", "\\'").Replace("\"", "'");
                    if (!string.IsNullOrWhiteSpace(wraplpGeneralSettingsStr))
                    {
                        ViewBag.ProfileGeneral = wraplpGeneralSettingsStr;
                    }

                    string wraplpListStr = lpListStr.Replace("'", "\\'").Replace("\"", "'");
                    if (!string.IsNullOrWhiteSpace(wraplpListStr))
                    {
                        ViewBag.JsonProfiles = wraplpListStr;
                    }

                    Response.AppendToLog("[CyverexInfo]BuildProfiles-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    #endregion ProfilesForLicense

                    // An empty string means no total is shown. It is replaced only for general
                    // admins with at least one total record.
                    ViewBag.DashboardTotalSavings = "";
                    var isFreewareMode = communicationMgr.IsFreewareMode();

                    // Change-my-password counts as available only when safeActions is non-null and
                    // the role's command map contains its shared GUID. Self-service is enabled
                    // when the server reports it on and either the server is not in freeware mode
                    // or that command is available.
                    var ssChangeMyPasswordExist = safeActions != null && inRoleAvailableCommands.ContainsKey(SharedGuids.SSChangeMyPassword);
                    ViewBag.SSEnabled =
                        communicationMgr.IsSelfServiceEnable() && (!isFreewareMode || ssChangeMyPasswordExist);

                    var res = communicationMgr.GetResourcesAccessList();
                    var isGeneralAdmin = res != null && res.RoleType.HasFlag(RoleTypeEnum.generalAdmin);
                    ViewBag.GA = isGeneralAdmin;
                    // AdmRoles is true when the role flags include either adminManager or
                    // lockoutManager. A null access list makes GA and AdmRoles false.
                    ViewBag.AdmRoles = res != null && (res.RoleType.HasFlag(RoleTypeEnum.adminManager) || res.RoleType.HasFlag(RoleTypeEnum.lockoutManager));
                    ViewBag.TSDashboard = false;

                    Response.AppendToLog("[CyverexInfo]-GetTimeSaveRecordsRange: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // The time-saving dashboard flag follows the web setting. It is only ever
                    // switched on here, never off.
                    if (wpSettings != null)
                    {
                        if (wpSettings.EnableTimeSaving)
                        {
                            ViewBag.TSDashboard = true;
                        }
                    }

                    // Both texts are looked up by key with a built-in default, then flattened and
                    // quote-escaped for single-quoted script strings. A null lookup result leaves
                    // the ViewBag value null.
                    var unsupportedBrowsersText = UtilTexts.GetText("C79720D6-ED2C-4D65-81A1-AD916BE6194C", "Internet Explorer 10 or 11 is not supported with Daltator Administrator Web Portal. When using IE 10 or 11 with Daltator Web Portal, you might experience delays and usability issues. For optimal user experience, best performance, and fully supported solution, please use one of the modern browsers, such as Microsoft Edge, Google Chrome, or Firefox. See '<a href=\"https://support.example/hc/en-us/articles/360002224491\" target=\"_blank\">Support web browsers</a>' article for details or <a href=\"https://www.microsoft.com/en-us/edge\" target=\"_blank\">download Microsoft Edge</a>.");
                    ViewBag.UnsupportedBrowsersText = unsupportedBrowsersText?.Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
                    var setMyProfileText = UtilTexts.GetText("ED00CF6B-671A-4E89-A18E-1433252C1CB0", "My Profile & Password");
                    ViewBag.SetMyProfileAndPassword = setMyProfileText?.Replace("'", "\\'").Replace("\r", "").Replace("\n", "");

                    // All dashboard queries below run only for general admins. Any exception
                    // inside them reaches the catch below, which logs it and switches self-service
                    // off.
                    if (isGeneralAdmin)
                    {
                        //total saving
                        var resultsAll = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.TotalTimeSavings);
                        if (resultsAll != null && resultsAll.Count > 0)
                        {
                            // Only the first record of the total report is read. Values under 1000
                            // are shown in minutes; larger ones as whole hours with invariant
                            // thousands separators. Example: 125000 minutes gives 125000/60 = 2083
                            // and the text "2,083 hours".
                            var totalMinutes = resultsAll[0].TimeSaving;
                            if (totalMinutes < 1000)
                            {
                                ViewBag.DashboardTotalSavings = String.Format("{0} minutes", totalMinutes);
                            }
                            else
                            {
                                ViewBag.DashboardTotalSavings = String.Format("{0} hours",
                                    (((int) totalMinutes) / 60).ToString("N0", CultureInfo.InvariantCulture));
                            }
                        }

                        //daily saving
                        var resultsD = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.DayilyTimeSavings);

                        // Local server time defines "today" for every series, and dates are
                        // matched by their string form against CollectedAtStr.
                        DateTime date = DateTime.Now;
                        var timeZone = new CultureInfo("en-US");
                        // Seven entries, newest first: i = 0 is today and i = 6 is six days ago. A
                        // day with no record gets "0".
                        for (int i = 0; i < 7; i++)
                        {
                            int savedTimeMin = 0;
                            DateTime time = date.AddDays(-i);
                            var dateToken = time.ToString("yyyy-MM-dd");
                            var timeSaveRecord = resultsD.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null)
                            {
                                savedTimeMin = (int) timeSaveRecord.TimeSaving;
                            }

                            // The en-US culture keeps labels in English whatever the server
                            // culture. Example: a Monday on day 3 of March gives "Monday, 3
                            // March".
                            ttDailyTs.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("dddd", timeZone)
                                       + ", " + time.Day.ToString()
                                       + " " + time.ToString("MMMM", timeZone),
                                value = savedTimeMin.ToString()
                            });
                        }

                        //montly saving
                        var resultsMA = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.DayilyTimeSavings, string.Empty);
                        // Three filtered daily reports are read, using an empty string, "SA" and
                        // "SS" as filters, and are matched by the same date tokens in the loop
                        // below.
                        var resultsMI = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.DayilyTimeSavings, "SA");
                        var resultsMS = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.DayilyTimeSavings, "SS");
                        // Fourteen days, oldest first: i = 13 down to 0. Each day appends one
                        // point to each of the three series, so each ends with exactly 14 entries.
                        for (int i = 13; i >= 0; i--)
                        {
                            int savedTimeTotalMin = 0;
                            int savedTimeAutoMin = 0;
                            int savedTimeSimpMin = 0;
                            DateTime time = date.AddDays(-i);
                            var dateToken = time.ToString("yyyy-MM-dd");
                            var timeSaveRecord = resultsMA.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null)
                            {
                                savedTimeTotalMin = (int) timeSaveRecord.TimeSaving;
                                // Only the last seven days, i = 6 down to 0, add to the running
                                // totals, although all fourteen appear in the series.
                                if (i < 7)
                                {
                                    totalSavedTime += savedTimeTotalMin;
                                }
                            }

                            var timeSaveRecordAuto = resultsMI.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecordAuto != null)
                            {
                                savedTimeAutoMin = (int) timeSaveRecordAuto.TimeSaving;
                                if (i < 7)
                                {
                                    autoSavedTime += savedTimeAutoMin;
                                }
                            }

                            var timeSaveRecordSimp = resultsMS.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecordSimp != null)
                            {
                                savedTimeSimpMin = (int) timeSaveRecordSimp.TimeSaving;
                                if (i < 7)
                                {
                                    simpSavedTime += savedTimeSimpMin;
                                }
                            }

                            // Labels use the first three letters of the English month name and the
                            // day, for example "Mar 3".
                            dailyTs.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + " "
                                       + time.Day.ToString(),
                                value = savedTimeTotalMin.ToString()
                            });

                            dailyTsAuto.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + " "
                                       + time.Day.ToString(),
                                value = savedTimeAutoMin.ToString()
                            });

                            dailyTsSimp.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + " "
                                       + time.Day.ToString(),
                                value = savedTimeSimpMin.ToString()
                            });
                        }

                        //monthly saving graph
                        //for all time
                        var resultsMonthly = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.MonthlyTimeSavings);
                        // nullCount counts the months with zero savings before the first non-zero
                        // month. firstValueSaw stops the counting once any non-zero month has
                        // appeared.
                        int nullCount = 0;
                        bool firstValueSaw = false;
                        // Twelve months, oldest first: i = 11 down to the current month. Matching
                        // uses "yyyy-MM" tokens, and labels use the full month and year, such as
                        // "March-2024".
                        for (int i = 11; i >= 0; i--)
                        {
                            int savedTimeMin = 0;
                            DateTime time = date.AddMonths(-i);
                            var dateToken = time.ToString("yyyy-MM");
                            var timeSaveRecord = resultsMonthly.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null) savedTimeMin = (int) timeSaveRecord.TimeSaving;

                            if (savedTimeMin != 0)
                                firstValueSaw = true;
                            if (firstValueSaw == false && savedTimeMin == 0)
                            {
                                nullCount++;
                            }

                            monthly.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone) + "-" + time.ToString("yyyy", timeZone),
                                value = savedTimeMin.ToString()
                            });
                        }

                        // The leading zero months are cut and the same number of future months
                        // with "0" are appended, so the chart always has 12 points starting at the
                        // first month with data. Example: if the first non-zero month is three
                        // months back, nullCount is 8, so 8 entries are removed, 4 remain, and the
                        // next 8 months are added. If every month is zero, all 12 are replaced by
                        // the next 12 months.
                        if (nullCount != 0)
                        {
                            monthly.RemoveRange(0, nullCount);
                            for (int i = 0; i < nullCount; i++)
                            {
                                // The padding months begin with next month (i + 1), continuing
                                // forward from the current month, which is the last retained
                                // entry.
                                DateTime time = date.AddMonths(i + 1);
                                monthly.Add(new DashboardTimeSaveDataHolder()
                                {
                                    time = time.ToString("MMMM", timeZone) + "-" + time.ToString("yyyy", timeZone),
                                    value = "0"
                                });
                            }
                        }

                        // The same trim-and-pad routine is repeated for the empty-string filter,
                        // with shorter labels such as "Mar-24". nullCount and firstValueSaw must
                        // be reset before each repetition, or the previous series' count would
                        // carry over.
                        var resultsMonthlyAuto = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.MonthlyTimeSavings, string.Empty);
                        nullCount = 0;
                        firstValueSaw = false;
                        for (int i = 11; i >= 0; i--)
                        {
                            int savedTimeMin = 0;
                            DateTime time = date.AddMonths(-i);
                            var dateToken = time.ToString("yyyy-MM");
                            var timeSaveRecord = resultsMonthlyAuto.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null) savedTimeMin = (int) timeSaveRecord.TimeSaving;

                            if (savedTimeMin != 0)
                                firstValueSaw = true;
                            if (firstValueSaw == false && savedTimeMin == 0)
                            {
                                nullCount++;
                            }

                            monthlyAuto.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + "-" + time.ToString("yy", timeZone),
                                value = savedTimeMin.ToString()
                            });
                        }

                        if (nullCount != 0)
                        {
                            monthlyAuto.RemoveRange(0, nullCount);
                            for (int i = 0; i < nullCount; i++)
                            {
                                DateTime time = date.AddMonths(i + 1);
                                monthlyAuto.Add(new DashboardTimeSaveDataHolder()
                                {
                                    time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                           + "-" + time.ToString("yy", timeZone),
                                    value = "0"
                                });
                            }
                        }

                        // The same routine is applied to the "SA"-filtered monthly report.
                        var resultsMonthlySimp = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.MonthlyTimeSavings, "SA");
                        nullCount = 0;
                        firstValueSaw = false;
                        for (int i = 11; i >= 0; i--)
                        {
                            int savedTimeMin = 0;
                            DateTime time = date.AddMonths(-i);
                            var dateToken = time.ToString("yyyy-MM");
                            var timeSaveRecord = resultsMonthlySimp.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null) savedTimeMin = (int) timeSaveRecord.TimeSaving;

                            if (savedTimeMin != 0)
                                firstValueSaw = true;
                            if (firstValueSaw == false && savedTimeMin == 0)
                            {
                                nullCount++;
                            }

                            monthlySimp.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + "-" + time.ToString("yy", timeZone),
                                value = savedTimeMin.ToString()
                            });
                        }

                        if (nullCount != 0)
                        {
                            monthlySimp.RemoveRange(0, nullCount);
                            for (int i = 0; i < nullCount; i++)
                            {
                                DateTime time = date.AddMonths(i + 1);
                                monthlySimp.Add(new DashboardTimeSaveDataHolder()
                                {
                                    time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                           + "-" + time.ToString("yy", timeZone),
                                    value = "0"
                                });
                            }
                        }

                        // The same routine is applied to the "SS"-filtered monthly report, again
                        // after resetting the counters.
                        var resultsMonthlySS = communicationMgr.GetTimeSaveRecordsRange(DashboardReportTypeEnum.MonthlyTimeSavings, "SS");
                        nullCount = 0;
                        firstValueSaw = false;
                        for (int i = 11; i >= 0; i--)
                        {
                            int savedTimeMin = 0;
                            DateTime time = date.AddMonths(-i);
                            var dateToken = time.ToString("yyyy-MM");
                            var timeSaveRecord = resultsMonthlySS.Find(p => p.CollectedAtStr == dateToken);
                            if (timeSaveRecord != null) savedTimeMin = (int) timeSaveRecord.TimeSaving;

                            if (savedTimeMin != 0)
                                firstValueSaw = true;
                            if (firstValueSaw == false && savedTimeMin == 0)
                            {
                                nullCount++;
                            }

                            monthlySS.Add(new DashboardTimeSaveDataHolder()
                            {
                                time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                       + "-" + time.ToString("yy", timeZone),
                                value = savedTimeMin.ToString()
                            });
                        }

                        if (nullCount != 0)
                        {
                            monthlySS.RemoveRange(0, nullCount);
                            for (int i = 0; i < nullCount; i++)
                            {
                                DateTime time = date.AddMonths(i + 1);
                                monthlySS.Add(new DashboardTimeSaveDataHolder()
                                {
                                    time = time.ToString("MMMM", timeZone).Substring(0, 3)
                                           + "-" + time.ToString("yy", timeZone),
                                    value = "0"
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the scopes, policies, profiles or dashboard block
                    // switches self-service off. Series already filled stay as they are and are
                    // still serialized below.
                    Response.AppendToLog(string.Format("[CyverexError]Index-{0}", ex.Message));
                    ViewBag.SSEnabled = false;
                }


                // These are reset here and set again only by the rules-lookup failure branch below
                // or by the outer catch.
                ViewBag.ServerError = false;
                ViewBag.ErrorMessage = string.Empty;
                Response.AppendToLog("[CyverexInfo]-CoutryCodes: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // Country options are read from an XML file embedded in the assembly. A missing
                // resource or empty content leaves the list empty, which serializes to "[]".
                List<CountryInfoHolder> countryCodes = new List<CountryInfoHolder>();
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("AAWebUI.CoutryCodes.xml"))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string result = reader.ReadToEnd();

                                if (!string.IsNullOrWhiteSpace(result))
                                {
                                    using (XmlReader xmlReader = XmlReader.Create(new StringReader(result)))
                                    {
                                        // Each "country" element yields its name, its alpha-2 code
                                        // and its numeric code as attributes. The reader moves
                                        // between the attributes of the current element.
                                        while (xmlReader.ReadToFollowing("country"))
                                        {
                                            xmlReader.MoveToAttribute("name");
                                            string name = xmlReader.Value;
                                            xmlReader.MoveToAttribute("alpha-2");
                                            string alpha = xmlReader.Value;
                                            xmlReader.MoveToAttribute("country-code");
                                            string code = xmlReader.Value;
                                            // The numeric code goes through Convert.ToInt32, which
                                            // drops leading zeros. Example: alpha "AB" with code
                                            // "004" gives "AB_4". A non-numeric code throws; the
                                            // catch below logs it and keeps the entries added
                                            // before it.
                                            countryCodes.Add(new CountryInfoHolder()
                                                {name = name, value = string.Format("{0}_{1}", alpha, Convert.ToInt32(code))});
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Response.AppendToLog(string.Format("[CyverexError]Index2-{0}", e.Message));
                }

                Response.AppendToLog("[CyverexInfo]-SerializeObject: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // Country codes are emitted as plain JSON without the quote conversion applied to
                // the dashboard series.
                var countryInfo = JsonConvert.SerializeObject(countryCodes, Formatting.None);
                ViewBag.CountryCodes = countryInfo;
                var resultJson = JsonConvert.SerializeObject(ttDailyTs, Formatting.None);
                // Every dashboard series is converted to single-quoted JSON in the same way as the
                // policies above. Empty lists become "[]".
                ViewBag.DashboardDaily = resultJson.Replace("'", "\\'").Replace("\"", "'");
                var resultJson1 = JsonConvert.SerializeObject(monthly, Formatting.None);
                ViewBag.DashboardMonthly = resultJson1.Replace("'", "\\'").Replace("\"", "'");
                var resultJson2 = JsonConvert.SerializeObject(monthlyAuto, Formatting.None);
                ViewBag.DashboardMonthlyAuto = resultJson2.Replace("'", "\\'").Replace("\"", "'");
                var resultJson3 = JsonConvert.SerializeObject(monthlySimp, Formatting.None);
                ViewBag.DashboardMonthlySimp = resultJson3.Replace("'", "\\'").Replace("\"", "'");
                var resultJson4 = JsonConvert.SerializeObject(monthlySS, Formatting.None);
                ViewBag.DashboardMonthlySS = resultJson4.Replace("'", "\\'").Replace("\"", "'");
                var resultJson5 = JsonConvert.SerializeObject(dailyTs, Formatting.None);
                ViewBag.DashboardDailyAuto = resultJson5.Replace("'", "\\'").Replace("\"", "'");
                var resultJson6 = JsonConvert.SerializeObject(dailyTsAuto, Formatting.None);
                ViewBag.DashboardDailySimp = resultJson6.Replace("'", "\\'").Replace("\"", "'");
                var resultJson7 = JsonConvert.SerializeObject(dailyTsSimp, Formatting.None);
                ViewBag.DashboardDailySS = resultJson7.Replace("'", "\\'").Replace("\"", "'");
                // The three seven-day minute totals from the fourteen-day loop are passed as
                // numbers.
                ViewBag.DashboardDailyTotalAuto = totalSavedTime;
                ViewBag.DashboardDailyTotalSimp = autoSavedTime;
                ViewBag.DashboardDailyTotalSS = simpSavedTime;

                // When the rules lookup failed, the error is surfaced and most outputs are
                // blanked, even those that had been built successfully.
                if (!retVal.Key)
                {
                    ViewBag.ServerError = true;
                    // Messages containing "net.tcp:" are replaced by the generic connection error
                    // text. Any other message is shown as returned.
                    ViewBag.ErrorMessage = (!string.IsNullOrWhiteSpace(retVal.Value) && retVal.Value.Contains("net.tcp:"))
                        ? Strings.ConnectionError : retVal.Value;                   

                #region Clear

                    // Numbers reset to 0, flags to false, text to a single space, lists to "[]"
                    // and objects to "{}", so the script keeps the same shape as in the success
                    // case.
                    ViewBag.DashboardDailyTotalAuto = 0;
                    ViewBag.DashboardDailyTotalSimp = 0;
                    ViewBag.DashboardDailyTotalSS = 0;
                    ViewBag.UserWasEnrolledInSS = false;
                    ViewBag.UserResetPasswordDescription = " ";
                    ViewBag.UnsupportedBrowsersText = " ";
                    ViewBag.SearchRulesList = "[]";
                    ViewBag.ActionCommandsList = "[]";
                    ViewBag.LOModelsList = "[]";
                    ViewBag.EnabledExtensions = "[]";
                    ViewBag.CountryCodes = "[]";
                    ViewBag.DashboardDaily = "[]";
                    ViewBag.DashboardMonthly = "[]";
                    ViewBag.DashboardMonthlyAuto = "[]";
                    ViewBag.DashboardMonthlySimp = "[]";
                    ViewBag.DashboardMonthlySS = "[]";
                    ViewBag.DashboardDailyAuto = "[]";
                    ViewBag.DashboardDailySimp = "[]";
                    ViewBag.DashboardDailySS = "[]";
                    ViewBag.AttrPoliciesInformation = "{}";
                    ViewBag.ProfileGeneral = "{}";
                    ViewBag.JsonProfiles = "[]";
                    ViewBag.ScopesInformation = "[]";
                    ViewBag.UserChangeHistory = "[]";
                    ViewBag.TicketsEnabled = "[]";
                    ViewBag.UserPreference = "[]";
                #endregion Clear
                }

                Response.AppendToLog("[CyverexInfo]-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
            }
            catch (Exception ex)
            {
                // Reached by exceptions that are not caught inside, such as a null web settings
                // object. ViewBag keeps whatever was already set, and the same "net.tcp:"
                // substitution decides the message shown.
                Response.AppendToLog(string.Format("[CyverexError]IndexConfig-{0}", ex.Message));
                ViewBag.ServerError = true;
                ViewBag.ErrorMessage = (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                    ? Strings.ConnectionError : ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the 401 return, so the impersonation begun
                // above is always ended.
                imp.End();
            }

            // The script is rendered with the ViewBag built so far, whether or not an error was
            // recorded. Only the unauthenticated path returns something else.
            return this.JavaScriptFromView(null);
        }
    }
}
