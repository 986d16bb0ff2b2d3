/*
 * Serves the quick-search page's AJAX and HTML endpoints: it previews a query, runs an action
 * command, polls asynchronous operations, lists recent change records and renders one object's
 * history page. Each public action starts an Impersonate session on entry and ends it in a finally
 * block, so every backend call through CommunicationMgr runs inside that session. Request fields
 * become a list of ExtSetVal id/value pairs, and the free-form SpecifiedParameters JSON is
 * flattened into strings and appended to that list. Responses are JSON text wrapped again by
 * Json() with no length limit, and most failures are reported inside the payload rather than as
 * HTTP errors.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManager.Common.Security;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using AAWebUI.Infrastructure;
using AAWebUI.Misc;
using AAWebUI.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        /// <summary>
        /// Sets ViewBag.Logo only when the configured image exists on disk as "user_" plus its name
        /// under ~/Content; for example, LogoImageName "a.png" is looked up as
        /// ~/Content/user_a.png.
        /// </summary>
        private void FillLogo(PolicyWebUiSettings ws)
        {
            // Cleared first so that a blank name or a missing file leaves null rather than a value
            // set earlier in the request.
            ViewBag.Logo = null;
            var iname = ws.LogoImageName;
            if (!string.IsNullOrWhiteSpace(iname))
            {
                var upath = Url.Content("~/Content/user_" + iname);
                // Url.Content yields a URL, and Server.MapPath turns that URL back into a disk
                // path so the file's existence can be checked.
                if (System.IO.File.Exists(Server.MapPath(upath)))
                    ViewBag.Logo = upath;
            }
        }

        /// <summary>
        /// Returns the first comma-separated entry of the X-Forwarded-For header when it is
        /// present, otherwise REMOTE_ADDR; for example, a header "A, B" gives "A". The entry is
        /// returned untrimmed.
        /// </summary>
        private string GetIpAddress()
        {
            HttpContext context = System.Web.HttpContext.Current;
            string forwardedFor = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(forwardedFor))
            {
                string[] addresses = forwardedFor.Split(',');
                if (addresses.Length != 0)
                {
                    return addresses[0];
                }
            }
            return context.Request.ServerVariables["REMOTE_ADDR"];
        }

        /// <summary>
        /// The search text and every flattened specified-parameter value pass through here before
        /// they go into a parameter list; the input is returned as is.
        /// </summary>
        private static string FixParametersCharacters(string inStr)
        {
            return inStr;
        }

        /// <summary>
        /// Returns a Json representation of a collection of query results. Query Command Id is replaced with that actual data in a string after the results are serialized. 
        /// </summary>
        /// <param name="inParam">The search parameters used for returning the query results.</param>
        /// <returns>A Json string representation of QueryResultsWrapper.</returns>
        [HttpPost()]
        public ActionResult Results(SearchParams inParam)
        {
            // Begin must succeed before any backend call. The outer finally calls End on every
            // return path, including the early returns below.
            Impersonate imp = new Impersonate();
            try
            {
                bool ok = imp.Begin();
                if (!ok)
                {
                    return new HttpUnauthorizedResult();
                }
                // Data holds the placeholder string "[]". After serialization, the quoted token
                // "\"[]\"" is replaced textually by raw JSON, so backend rows are embedded as an
                // array instead of an escaped string. For example, {"Data":"[]",...} becomes
                // {"Data":[{...}],...}.
                QueryResultsWrapper resultsWrapper = new QueryResultsWrapper() { Data = "[]", AjaxOperationResult = new AjaxOperationResult() { error = false, errormessage = string.Empty } };

                // this tag is used to get the possible column attributes
                if (!string.IsNullOrWhiteSpace(inParam.Tag) && inParam.Tag == "GetPossibleColumnAttributes")
                {
                    // The cached column attributes are looked up by a name built from the view id;
                    // ViewID "7" gives "GetPossibleColumnAttrbutes_7", spelled as in the code. Any
                    // exception is swallowed, and the empty wrapper below is returned instead.
                    try
                    {
                        CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                        var pname = "GetPossibleColumnAttrbutes_" + inParam.ViewID;
                        var content = cm.GetParameterContent(pname);
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // No placeholder replacement happens on this path, so the stored
                            // content reaches the client as a JSON string value inside Data.
                            resultsWrapper.Data = content;
                            string jresults2 = JsonConvert.SerializeObject(resultsWrapper);
                            JsonResult columnsData = Json(jresults2, JsonRequestBehavior.AllowGet);
                            columnsData.MaxJsonLength = int.MaxValue;
                            return columnsData;
                        }
                    }
                    catch { }

                    // Reached when the content is blank or the lookup threw; Data stays the
                    // literal string "[]".
                    JsonResult data1 = Json(JsonConvert.SerializeObject(resultsWrapper), JsonRequestBehavior.AllowGet);
                    data1.MaxJsonLength = int.MaxValue;
                    return data1;
                }

                // Without both an extension id and a command id there is nothing to run, so the
                // default wrapper is returned with error false. ExtId is checked only here and is
                // never sent to the backend.
                if (string.IsNullOrWhiteSpace(inParam.ExtId) || string.IsNullOrWhiteSpace(inParam.CommandId))
                {
                    JsonResult data = Json(JsonConvert.SerializeObject(resultsWrapper), JsonRequestBehavior.AllowGet);
                    data.MaxJsonLength = int.MaxValue;
                    return data;
                }

                // Defaults to an empty JSON array, so the final replacement still produces valid
                // JSON when the query returns nothing.
                var qrData = "[]";
                try
                {
                    var fixedSearchText = FixParametersCharacters(inParam.SearchText);

                    // Fixed parameter ids carry the request fields to the backend rule, and null
                    // fields are passed as null values.
                    var paramsList = new List<ExtSetVal>()
                        { new ExtSetVal(){Id="CyverexWebMaxResults", Val=inParam.MaxResult},
                          new ExtSetVal(){Id="CyverexWebViewId", Val=inParam.ViewID},
                          new ExtSetVal(){Id="GCManagedViewID", Val=inParam.GCManagedViewID},
                          new ExtSetVal(){Id="CyverexSelectedObjectsIds", Val=inParam.SelectedIds},
                          new ExtSetVal(){Id="CyverexTag", Val=inParam.Tag},
                          new ExtSetVal(){Id="CyverexSelectedSearchScope", Val=inParam.SelectedSearchScope},
                          new ExtSetVal(){Id="CyverexAdditionalReadProperties", Val=inParam.AdditionalReadProperties},
                          new ExtSetVal(){Id="CyverexTargetFormPropertyId", Val=inParam.TargetFormPropertyId},
                          new ExtSetVal(){Id="CyverexTargetFormActionCommandId", Val=inParam.TargetFormActionCommandId},
                          new ExtSetVal(){Id="CyverexProhibitedSearchScopes", Val=inParam.ProhibitedSearchScopes},
                        };

                    // AdditionalColumns must parse as JSON before it is forwarded. Otherwise the
                    // exception thrown here is turned into an error payload by the catch below.
                    if (!string.IsNullOrWhiteSpace(inParam.AdditionalColumns))
                    {
                        if (!AAWebUI.Misc.Utils.IsValidJson(inParam.AdditionalColumns))
                            throw new InvalidOperationException(Strings.InputDataIncorrectFormat);

                        paramsList.Add(new ExtSetVal() { Id = "CyverexAdditionalColumns", Val = inParam.AdditionalColumns });
                    }

                    // When a DN search is requested and the raw SearchText looks like a DN, the
                    // text is sent as the reverse-lookup value and the quick-search value is sent
                    // as null. This way only one of the two parameters carries the text.
                    if (!string.IsNullOrWhiteSpace(inParam.SearchByDn) && QuickSearchUtils.IsDn(inParam.SearchText))
                    {
                        paramsList.Add(new ExtSetVal() { Id = "ReverseLookupDNs", Val = fixedSearchText });
                        fixedSearchText = null;
                    }

                    paramsList.Add(new ExtSetVal() { Id = "CyverexQuickSearch", Val = fixedSearchText });

                    // SpecifiedParameters is a JSON object string, and Any() on a string is true
                    // for any non-empty text. A parse failure is rethrown as an
                    // ApplicationException that names the parameter and ends up in the error
                    // payload.
                    if (inParam.SpecifiedParameters != null && inParam.SpecifiedParameters.Any())
                    {
                        var parmStrings = new Dictionary<string, string>();
                        Dictionary<string, object> SpecifiedParameters;
                        try
                        {
                            SpecifiedParameters = JsonConvert.DeserializeObject<Dictionary<string, Object>>(inParam.SpecifiedParameters);
                        }
                        catch
                        {
                            throw new ApplicationException(string.Format(Strings.InvalidValueParam, "SpecifiedParameters"));
                        }

                        // Values that implement ICollection, such as JSON arrays, are
                        // re-serialized compactly. DateTime values become UTC parameter text,
                        // other values use ToString, and null stays null. For example,
                        // {"a":[1,2],"b":5} gives a="[1,2]" and b="5".
                        foreach (KeyValuePair<string, Object> kv in SpecifiedParameters)
                        {
                            if (kv.Value is System.Collections.ICollection)
                            {
                                parmStrings.Add(kv.Key, JsonConvert.SerializeObject(kv.Value, Newtonsoft.Json.Formatting.None));
                            }
                            else
                            {
                                string parm = null;
                                if (kv.Value != null && kv.Value is DateTime)
                                {
                                    parm = ((DateTime)kv.Value).ToUtcParameterText();
                                }
                                else
                                {
                                    parm = kv.Value != null ? kv.Value.ToString() : null;
                                }

                                parmStrings.Add(kv.Key, parm);
                            }
                        }

                        // Entries with blank keys are dropped. The rest are appended after the
                        // fixed ids, so a key equal to a fixed id adds a second entry with the
                        // same Id.
                        foreach (KeyValuePair<string, string> kv in parmStrings)
                        {
                            if (string.IsNullOrWhiteSpace(kv.Key))
                                continue;

                            paramsList.Add(new ExtSetVal() { Id = kv.Key, Val = FixParametersCharacters(kv.Value) });
                        }
                    }

                    // The preview runs with BypassPermission. CommandId must be a GUID string;
                    // otherwise the Guid constructor throws a FormatException, which the catch
                    // below reports as an error payload.
                    CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                    var summary = cm.PreviewQueryRule(new Guid(inParam.CommandId), paramsList, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.BypassPermission });
                    // Only non-blank JsonData replaces the default empty array.
                    if (summary != null && !string.IsNullOrWhiteSpace(summary.JsonData))
                    {
                        qrData = summary.JsonData;
                    }
                    else
                    {
                        resultsWrapper.Data = "[]";
                    }
                }
                catch (Exception ex)
                {
                    // Failures are returned as a normal JSON response with error set to true.
                    // Messages containing "net.tcp:" are replaced by the generic connection-error
                    // text so transport details are not shown.
                    resultsWrapper.AjaxOperationResult.error = true;
                    resultsWrapper.AjaxOperationResult.errormessage = ex.Message;

                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                        resultsWrapper.AjaxOperationResult.errormessage = Strings.ConnectionError;

                    string errorjresults = JsonConvert.SerializeObject(resultsWrapper);

                    // Replacing the placeholder with a bare [] makes Data an empty array instead
                    // of the string "[]".
                    errorjresults = errorjresults.Replace("\"[]\"", "[]");
                    JsonResult data = Json(errorjresults, JsonRequestBehavior.AllowGet);
                    data.MaxJsonLength = int.MaxValue;
                    return data;
                }
                // For example, qrData [{"x":1}] turns "Data":"[]" into "Data":[{"x":1}] in the
                // serialized wrapper.
                var jresults = JsonConvert.SerializeObject(resultsWrapper);
                if (!string.IsNullOrWhiteSpace(qrData))
                    jresults = jresults.Replace("\"[]\"", qrData);

                // The JSON text itself is passed to Json(), so the response body is a JSON string
                // literal that the client must parse a second time.
                JsonResult data2 = Json(jresults, JsonRequestBehavior.AllowGet);
                data2.MaxJsonLength = int.MaxValue;
                return data2;
            }
            finally
            {
                imp.End();
            }
        }

        /// <summary>
        /// Adds the caller's address under WebClientIpAddress; Execute calls this just before
        /// running the rule, so the address is the last parameter in the list.
        /// </summary>
        private void AddClientIpParam(List<ExtSetVal> list)
        {
            list.Add(new ExtSetVal() { Id = "WebClientIpAddress", Val = GetIpAddress() });
        }

        /// <summary>
        /// Returns the records from GetChangeHistoryRecords(5) mapped to display rows. If
        /// impersonation fails or any exception occurs, it falls through to a serialized empty
        /// string.
        /// </summary>
        [HttpPost()]
        public ActionResult GetChangeHistory(ExecuteParams userInput)
        {
            Impersonate imp = new Impersonate();
            try
            {
                bool ok = imp.Begin();
                if (ok)
                {
                    StandardOperationResult oper = new StandardOperationResult() { ErrorString = string.Empty, MessageString = string.Empty, AsyncId = string.Empty };
                    try
                    {
                        List<ChangeHistoryUserRecords> CHRecords = new List<ChangeHistoryUserRecords>();
                        CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                        List<ChangesRecord> changesRecords = cm.GetChangeHistoryRecords(5);
                        foreach (ChangesRecord chr in changesRecords)
                        {
                            // When joins the short date and short time in the server's culture.
                            // What prefers ObjectPath and falls back to ObjectName when the path
                            // is blank.
                            ChangeHistoryUserRecords UIcheckOut = new ChangeHistoryUserRecords()
                            {
                                Id = chr.Id,
                                Action = chr.OperationType.ToString(),
                                When = chr.ModifiedAt.ToShortDateString() + " " + chr.ModifiedAt.ToShortTimeString(),
                                What = string.IsNullOrWhiteSpace(chr.ObjectPath) ? chr.ObjectName : chr.ObjectPath
                            };

                            CHRecords.Add(UIcheckOut);
                        }

                        string resultErrString = string.Empty;
                        string jresults = JsonConvert.SerializeObject(CHRecords, Newtonsoft.Json.Formatting.None);

                        JsonResult data = Json(jresults, JsonRequestBehavior.AllowGet);
                        data.MaxJsonLength = int.MaxValue;
                        return data;
                    }
                    catch
                    {
                        // just fall through to the none case
                    }
                }
            }
            finally
            {
                imp.End();
            }

            // Serializing string.Empty produces "" in quotes, which Json() then wraps as a string
            // again.
            JsonResult data1 = Json(JsonConvert.SerializeObject(string.Empty), JsonRequestBehavior.AllowGet);
            data1.MaxJsonLength = int.MaxValue;
            return data1;
        }

        /// <summary>
        /// Runs an action command and reports the outcome, or, when Operation is "SetColumns",
        /// saves the user's column choice as a preference and returns an empty success result.
        /// </summary>
        [HttpPost()]
        public ActionResult Execute(ExecuteParams userInput)
        {
            Impersonate imp = new Impersonate();
            try
            {
                bool ok = imp.Begin();
                if (!ok)
                    return new HttpUnauthorizedResult();

                // Collects the outcome: ErrorString on failure, or AsyncId, Results and a success
                // message otherwise. It is returned as JSON whether the command succeeds or fails.
                StandardOperationResult oper = new StandardOperationResult() { ErrorString = string.Empty, MessageString = string.Empty, AsyncId = string.Empty };
                try
                {
                    var commandId = userInput.CommandId;
                    var selectedIds = userInput.SelectedIds;
                    var validateData = userInput.ValidateData;
                    var justGetAdditionalProperties = userInput.GetAdditionalProperties;

                    // The user id comes from the principal's Id() under forms or OAuth sign-in,
                    // and from the Windows identity's SID otherwise. If no id is found, nothing is
                    // saved, but the success payload is still returned.
                    if (userInput.Operation == "SetColumns")
                    {
                        var specifiedParameters = userInput.SpecifiedParameters;
                        AuthMethod authMethod = AppSettings.GetAuthMethod(out var adImpersonateAccount);
                        string currentUserSid = string.Empty;
                        if (authMethod == AuthMethod.AdForms || authMethod == AuthMethod.OAuth)
                        {
                            currentUserSid = imp.Principal?.Id();
                        }
                        else
                        {
                            var currentUser = imp.Principal?.GetWinIdentity();
                            if (currentUser != null)
                            {
                                currentUserSid = currentUser.Sid?.ToString();
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(currentUserSid))
                        {
                            try
                            {
                                CommunicationMgr prefsMgr = CommunicationMgr.GetCommunicationManager(true);
                                // Blank settings or "[]" are sent as null. A failed update is only
                                // written to the request log and does not change the response.
                                prefsMgr.UpdateUserPreferences(new WebUserPerference() { userId = currentUserSid, type = "WebQueryColumns", targetId = commandId, settings = string.IsNullOrWhiteSpace(userInput.SpecifiedParameters) || userInput.SpecifiedParameters == "[]" ? null : userInput.SpecifiedParameters });
                            }
                            catch (Exception ex)
                            {
                                Response.AppendToLog(string.Format("[CyverexError]UpdateUserPreferences: {0}", ex.Message));
                            }
                        }

                        JsonResult columnsData = Json(JsonConvert.SerializeObject(oper), JsonRequestBehavior.AllowGet);
                        columnsData.MaxJsonLength = int.MaxValue;
                        return columnsData;
                    }

                    // From here on a command id is required; the thrown message ends up in
                    // ErrorString.
                    if (string.IsNullOrWhiteSpace(commandId)) throw new Exception("The parameter is incorrect.");

                    // Selected ids are always sent, as an empty string when absent, while Tag is
                    // added only when it is non-blank.
                    var paramsList = new List<ExtSetVal>()
                        {
                            new ExtSetVal() { Id = "CyverexSelectedObjectsIds", Val = selectedIds ?? string.Empty },
                        };

                    if (!string.IsNullOrWhiteSpace(userInput.Tag))
                        paramsList.Add(new ExtSetVal() { Id = "CyverexTag", Val = userInput.Tag });

                    // Flattened the same way as in Results, except that a parse failure is not
                    // wrapped, so the raw Json.NET message reaches ErrorString.
                    if (userInput.SpecifiedParameters != null && userInput.SpecifiedParameters.Any())
                    {
                        var parmStrings = new Dictionary<string, string>();
                        Dictionary<string, Object> SpecifiedParameters = JsonConvert.DeserializeObject<Dictionary<string, Object>>(userInput.SpecifiedParameters);
                        foreach (KeyValuePair<string, Object> kv in SpecifiedParameters)
                        {
                            if (kv.Value is System.Collections.ICollection)
                            {
                                parmStrings.Add(kv.Key, JsonConvert.SerializeObject(kv.Value, Newtonsoft.Json.Formatting.None));
                            }
                            else
                            {
                                string parm = null;
                                if (kv.Value != null && kv.Value is DateTime)
                                {
                                    parm = ((DateTime)kv.Value).ToUtcParameterText();
                                }
                                else
                                {
                                    parm = kv.Value != null ? kv.Value.ToString() : null;
                                }

                                parmStrings.Add(kv.Key, parm);
                            }
                        }
                        foreach (KeyValuePair<string, string> kv in parmStrings)
                        {
                            if (string.IsNullOrWhiteSpace(kv.Key))
                                continue;

                            paramsList.Add(new ExtSetVal() { Id = kv.Key, Val = FixParametersCharacters(kv.Value) });
                        }
                    }

                    paramsList.Add(new ExtSetVal() { Id = "CyverexWebViewId", Val = userInput.ViewID });
                    paramsList.Add(new ExtSetVal() { Id = "GCManagedViewID", Val = userInput.GCManagedViewID });

                    // The password-change check compares the command id with the fixed GUID,
                    // ignoring case. Both OldPassword and NewPassword must be among the specified
                    // parameters, and Find returns the first entry with each id.
                    bool isPasswordChangeOp = string.Compare(commandId, "ff000000-ffff-0000-0000-000000000001", StringComparison.OrdinalIgnoreCase) == 0;
                    SecureString newpass = null;
                    if (isPasswordChangeOp && !justGetAdditionalProperties)
                    {
                        var oldpassp = paramsList.Find(f => f.Id == "OldPassword");
                        if (oldpassp == null || oldpassp.Val == null)
                            throw new Exception("The old password you entered is empty.");

                        var pass1 = paramsList.Find(f => f.Id == "NewPassword");
                        if (pass1 == null || pass1.Val == null)
                            throw new Exception("The new password you entered is empty.");

                        // The new password is trimmed but the old one is not. The trimmed value is
                        // kept in newpass and used only after the rule succeeds.
                        newpass = U.MakeSecure(pass1.Val.Trim());

                        var oldpass = oldpassp.Val;

                        // When imp.UISp is set, the old password must equal the string obtained
                        // from it under an ordinal comparison; otherwise the check is skipped.
                        if (imp.UISp != null && oldpass != null)
                        {
                            if (string.CompareOrdinal(U.SecureStringToString(imp.UISp), oldpass) != 0)
                                throw new Exception("The old password you entered did not match.");
                        }
                    }

                    // BypassPermission is always set, and ValidateData takes precedence over
                    // GetAdditionalData. For example, if both are requested, the flags are
                    // BypassPermission|ValidateData.
                    ExecutionFlagsEnum flags = ExecutionFlagsEnum.BypassPermission;
                    if (validateData)
                        flags |= ExecutionFlagsEnum.ValidateData;
                    else if (justGetAdditionalProperties)
                        flags |= ExecutionFlagsEnum.GetAdditionalData;

                    AddClientIpParam(paramsList);

                    CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                    // A commandId that is not a GUID throws here and is reported through the catch
                    // below.
                    WebCommandResults rs = cm.RunReusableActionRule(new Guid(commandId), paramsList, new RuleExecutionContext() { Flags = flags });   // bypass the permission check.
                    // Approval is "Full" when the Approval flag is set, or "Partial" when only
                    // PartialApproval is set.
                    var hasApproval = rs.OperationStatus.HasFlag(OperationStatusEnum.Approval) || rs.OperationStatus.HasFlag(OperationStatusEnum.PartialApproval);
                    if (hasApproval)
                    {
                        oper.Approval = rs.OperationStatus.HasFlag(OperationStatusEnum.Approval) ? "Full" : "Partial";
                    }

                    if (rs != null)
                    {
                        // The error branch needs both the Error flag and a non-blank message; an
                        // Error flag with a blank message takes the success branch with the
                        // success text.
                        if (rs.OperationStatus.HasFlag(OperationStatusEnum.Error) && !string.IsNullOrWhiteSpace(rs.Message))
                        {
                            oper.ErrorString = rs.Message;
                        }
                        else
                        {
                            oper.AsyncId = rs.AsyncId;
                            oper.Results = rs.JsonResultData;
                            oper.MessageString = Strings.Commandcompletedsuccessfully;

                            // The session password is replaced only for a real password-change
                            // run, not for validation or additional-data runs. The result JSON
                            // must also lack the exact text "Status":"Failed", which is found by a
                            // plain substring search.
                            if (isPasswordChangeOp && newpass != null && !validateData && !justGetAdditionalProperties)
                            {
                                if (rs.JsonResultData != null && rs.JsonResultData.IndexOf("\"Status\":\"Failed\"") != -1)
                                    // Do not replace the new password if AD operation failed 
                                    ;
                                else
                                {
                                    imp.UpdatePassword(newpass);
                                }
                            }
                        }
                    }
                    else
                        oper.ErrorString = Strings.Thereisaproblemwiththeadministrationservice;
                }
                catch (Exception ex)
                {
                    // Messages containing "net.tcp:" become the generic net.tcp error text; any
                    // other message is shown as is.
                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                        oper.ErrorString = Strings.netTcpError;
                    else
                        oper.ErrorString = ex.Message;
                }

                JsonResult data = Json(JsonConvert.SerializeObject(oper), JsonRequestBehavior.AllowGet);
                data.MaxJsonLength = int.MaxValue;
                return data;
            }
            finally
            {
                imp.End();
            }
        }

        /// <summary>
        /// Polls asynchronous operations: the whole AsyncIds string goes to CheckAsyncOps, and each
        /// returned result becomes one StandardOperationResult in a JSON array.
        /// </summary>
        [HttpPost()]
        public ActionResult CheckAsyncOp(CheckAsyncParams userInput)
        {
            Impersonate imp = new Impersonate();
            try
            {
                List<StandardOperationResult> results = new List<StandardOperationResult>();
                bool ok = imp.Begin();

                // Unlike Results and Execute, a failed impersonation logs the session off and
                // returns an empty array instead of a 401 result.
                if (!ok)
                {
                    ViewBag.LoginID = EscapeSingleQuote(imp.UInfo != null && imp.UInfo.LoginId != null ? imp.UInfo.LoginId : string.Empty);
                    Logoff(Session, Request, Response);
                    JsonResult data1 = Json(JsonConvert.SerializeObject(results), JsonRequestBehavior.AllowGet);
                    data1.MaxJsonLength = int.MaxValue;
                    return data1;
                }

                try
                {
                    var asyncids = userInput.AsyncIds;
                    // A blank id list returns an empty array without calling the backend.
                    if (string.IsNullOrWhiteSpace(asyncids))
                    {
                        JsonResult data = Json(JsonConvert.SerializeObject(results), JsonRequestBehavior.AllowGet);
                        data.MaxJsonLength = int.MaxValue;
                        return data;
                    }
                    CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                    var asyncResults = cm.CheckAsyncOps(asyncids);
                    if (asyncResults != null)
                    {
                        foreach (var rs in asyncResults)
                        {
                            StandardOperationResult oper = new StandardOperationResult() { ErrorString = string.Empty, MessageString = string.Empty, AsyncId = string.Empty };
                            // AsyncId is copied in both branches so the client can match each
                            // entry to its request.
                            if (rs.OperationStatus.HasFlag(OperationStatusEnum.Error) && !string.IsNullOrWhiteSpace(rs.Message))
                            {
                                oper.ErrorString = rs.Message;
                                oper.AsyncId = rs.AsyncId;
                            }
                            else
                            {
                                oper.Results = rs.JsonResultData;
                                oper.MessageString = Strings.Commandcompletedsuccessfully;
                                oper.AsyncId = rs.AsyncId;
                            }
                            results.Add(oper);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are only traced, and the response still carries whatever entries
                    // were added before the failure.
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }

                JsonResult jsr = Json(JsonConvert.SerializeObject(results), JsonRequestBehavior.AllowGet);
                jsr.MaxJsonLength = int.MaxValue;
                return jsr;
            }
            finally
            {
                imp.End();
            }
        }

        /// <summary>
        /// Returns the backend's history HTML for one object, or redirects to Index after logging
        /// off when impersonation fails.
        /// </summary>
        [HttpGet()]
        public ActionResult ObjectHistory(ChangeHistroyParams userInput)
        {
            Impersonate imp = new Impersonate();
            try
            {
                bool ok = imp.Begin();
                if (!ok)
                {
                    ViewBag.LoginID = EscapeSingleQuote(imp.UInfo != null && imp.UInfo.LoginId != null ? imp.UInfo.LoginId : string.Empty);
                    Logoff(Session, Request, Response);
                    return RedirectToAction("Index");
                }

                // Only the first item from the list is used
                string selectedId = string.Empty;
                if (!string.IsNullOrWhiteSpace(userInput.SelectedIds))
                {
                    // SelectedIds is semicolon-separated; "a;b" gives "a". When the value is
                    // blank, an empty id is passed to the backend.
                    selectedId = userInput.SelectedIds.Split(';')[0];
                }

                // Shown when the backend returns blank HTML or throws.
                const string noData = "<html><body><h2>No data to display.</h2></body></html>";
                var result = noData;
                try
                {
                    CommunicationMgr cm = CommunicationMgr.GetCommunicationManager(true);
                    result = cm.GetObjectHistoryHTML(selectedId, userInput.UserActivity);

                    if (string.IsNullOrWhiteSpace(result))
                    {
                        result = noData;
                    }
                    else
                    {
                        // Moves the inline script out of the page so that it is served separately
                        const string pattern = @"<script[^>]*>(.*?)</script>";
                        // The lazy match with Singleline lets the dot span newlines, so each
                        // script element is matched up to its own closing tag. Only the first
                        // script's body is stored in _changeHistoryScript, yet Replace swaps every
                        // script element for the same external tag.
                        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
                        var matchScript = regex.Match(result);
                        if (matchScript.Success)
                        {
                            _changeHistoryScript = matchScript.Groups[1].Value;
                            result = regex.Replace(result, "<script src=\"" + Url.Action("ch.js") + "\"></script>");
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                // The HTML is returned as text/html with the script elements rewritten as above.
                return Content(result, "text/html");
            }
            finally
            {
                imp.End();
            }
        }

        /// <summary>
        /// Copies src into dest in 4096-byte chunks until Read returns 0. Neither stream is
        /// flushed, closed or rewound.
        /// </summary>
        private static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            // Only cnt bytes are written, since the last Read may fill just part of the buffer.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
    }
}
