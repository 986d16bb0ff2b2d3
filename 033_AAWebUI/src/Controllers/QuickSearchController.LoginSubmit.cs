/*
 * Handles a posted sign-in form. A request carrying one specific self-service command is passed to
 * LoginSelf; every other request loads the web UI settings, splits the entered name into user and
 * domain parts, and checks the credentials through WinAuthExtensions.AuthWinUser. When the
 * settings allow change-at-next-logon and the user asked for it, the extended error code from that
 * first check decides what happens next: the form is shown again, or a reusable action rule is run
 * twice to set the new password and the user is authenticated again. On success the password is
 * cached in PwdCache under a new id, SignIn is called and the browser is redirected. Every failure
 * path fills ViewBag fields and returns the "Login" view, and the outer catch also logs the
 * session off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using AAWebUI.Misc;
using AAWebUI.Models;
using AAWebUI.Extensions;
using AAWebUI.Infrastructure;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Controllers
{
    [Authorize]
    public partial class QuickSearchController : Controller
    {
        /// <summary>Login.</summary>
        /// ------------------------------------------------------------------------------------------------
        /// <param name="model">Model.</param>
        /// <param name="returnUrl">URL of the return.</param>
        ///
        /// <returns>An ActionResult.</returns>
        [HttpPost, AllowAnonymous]
        public ActionResult Login(LoginModel model, string returnUrl, SelfServiceData selfservice)
        {
            // These ViewBag values are set before any branching, so every "Login" view returned
            // below shows the submitted user name and redirect target again.
            ViewBag.UserName = model.UserName;
            ViewBag.RedirectUrl = model.Redirect;
            ViewBag.NeedAddHash = false;

            // A self-service post whose CommandId equals this exact id goes to LoginSelf and skips
            // the credential flow. The same id is sent as CommandId in the rule values built for
            // the password change further down.
            if (selfservice != null && selfservice.CommandId != null)
            {
                var commandId = selfservice.CommandId;
                if (!string.IsNullOrWhiteSpace(commandId) && commandId == "ff000000-ffff-0000-0000-000000000002")
                {
                    return LoginSelf(selfservice);
                }
            }
            string domain;
            // Besides the method, GetAuthMethod returns the configured default domain through the
            // out parameter. That domain is used below to qualify bare user names.
            var authMethod = AppSettings.GetAuthMethod(out domain);
            // True for either external-database method. Such requests are refused before any
            // authentication is tried, and later error views force the self-service link off for
            // them.
            var writeLogForAccessError =
                authMethod == AuthMethod.ByExternalDatbaseWithUsedPassword
                || authMethod == AuthMethod.ByExternalDatbaseWithTempPassword;

            // Defaults to false. Only the change-at-next-logon paths below set it to true, so the
            // view can prompt for a new password.
            ViewBag.UserMustChangeNextLogon = false;

            try
            {
                // The default image is set before the settings are fetched, so it stays in place
                // if the settings are null or the fetch throws.
                ViewBag.BackgroundImage = DefaultImage;
                PolicyWebUiSettings webSettings = null;
                // When the settings cannot be fetched, the error is logged and the login still
                // goes on. webSettings then stays null, which turns off all change-at-next-logon
                // handling below.
                try
                {
                    webSettings = CommunicationMgr
                                .GetCommunicationManager(true)
                                .GetWebSettings();
                    if (webSettings != null)
                    {
                        FillBackgroundImage(webSettings);
                        ViewBag.EnableDoubleClick = webSettings.EnableDoubleClick;
                        ViewBag.HideSSLinksOnLogonPage = webSettings.HideSSLinksOnLogonPage;
                        ViewBag.HideKeepMeSignedInOnLogonPage = webSettings.HideKeepMeSignedInOnLogonPage;
                    }
                }
                catch (Exception webSettingsEx)
                {
                    Trace.WriteLine(webSettingsEx.Message);
                    ViewBag.BackgroundImage = DefaultImage;
                    Response.AppendToLog($"[CyverexError]Login-GetWebSettings: {webSettingsEx.Message}");
                }
                // Under the external-database methods the form is always rejected with a fixed
                // message and no credentials are checked. The name is passed through
                // EscapeSingleQuote before it goes back to the view.
                if (writeLogForAccessError)
                {
                    ViewBag.ErrorMessageText = Strings.LoginWithExternalAccError;
                    ViewBag.LoginID = EscapeSingleQuote(model != null && model.UserName != null ? model.UserName : string.Empty);
                    return View("Login");
                }
                // RememberMe is an integer. Only the value 1 asks SignIn for a persistent sign-in.
                var rememberMe = model.RememberMe == 1;

                var userName = model.UserName;
                // A blank or whitespace-only name shows the error and the self-service state
                // without calling the authenticator. The password is not looked at.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    ViewBag.ErrorMessageText = "Username or password is incorrect.";
                    try
                    {

                        var comMgr = CommunicationMgr.GetCommunicationManager(true);
                        var inFreewareMode = comMgr.IsFreewareMode();
                        // The self-service link shows only when self-service is enabled and the
                        // manager is not in freeware mode.
                        ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                        var tempStr = comMgr.GetParameterContent("GetResetPasswordDescription");
                        // The description goes into a single-quoted JavaScript string. Single
                        // quotes are backslash-escaped and CR and LF are removed so the text fits
                        // one literal. A null parameter stays null.
                        var javaScriptparameterContentToEmbedForUser = tempStr?.Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", string.Empty);
                        // Null, empty or blank text becomes one space. Anything else is wrapped in
                        // a div whose class quotes are already escaped for the same literal. For
                        // example, It's here becomes <div class=\'text-left\'>It\'s here</div>.
                        if (string.IsNullOrWhiteSpace(javaScriptparameterContentToEmbedForUser))
                        {
                            javaScriptparameterContentToEmbedForUser = " ";
                        }
                        else
                        {
                            javaScriptparameterContentToEmbedForUser = $"<div class=\\'text-left\\'>{javaScriptparameterContentToEmbedForUser}</div>";
                        }

                        ViewBag.UserResetPasswordDescription = javaScriptparameterContentToEmbedForUser;
                    }
                    catch (Exception ssStateEx)
                    {
                        ViewBag.SSEnabled = false;
                        Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                    }
                    return View("Login");
                }
                if (!string.IsNullOrWhiteSpace(domain))
                {
                    if (userName.IndexOf("@") == -1 && userName.IndexOf("\\") == -1 && userName.IndexOf("/") == -1)
                    {
                        userName = $"{domain}\\{userName.Trim()}";
                    }
                }
                string userDomain = null;
                // A name with exactly one separator is split: CORP\alice or CORP/alice gives
                // userDomain CORP and userName alice, both trimmed. A name with more separators,
                // such as a\b\c, splits into three parts and is left whole with userDomain null.
                if (userName.Contains("\\") || userName.Contains("/"))
                {
                    var usernameSplitted = userName.Split('\\', '/');
                    if (usernameSplitted.Length == 2)
                    {
                        userName = usernameSplitted[1].Trim();
                        userDomain = usernameSplitted[0].Trim();
                    }
                }

                // AuthWinUser writes its extended error code into extendedError. The branches
                // below compare this code with fixed values.
                var pass = model.Password;
                var extendedError = 0u;

                // For change-at-next-logon, the check uses OldPassword. model.Password is
                // overwritten with NewPassword, so the password cached after a successful sign-in
                // is the new one.
                if (model.ChangePasswordNextLogon)
                {
                    pass = model.OldPassword;
                    model.Password = model.NewPassword;
                } 
                // AuthWinUser returns null when the credentials fail. displayName and
                // extendedError come back through out parameters and are reused if the user is
                // authenticated again after a change.
                AdminPrincipal dirPrincipal = WinAuthExtensions.AuthWinUser(this.Response, userName, userDomain, pass, out var displayName, out extendedError);

                var authOk = dirPrincipal != null;

                // This block runs only when the settings loaded, the setting allows changing the
                // password at next logon, and the user asked for it. Otherwise the result of the
                // first check goes straight to the checks further down.
                if (
                    webSettings != null
                    && webSettings.SupportPasswordChangeNextLogon
                    && model.ChangePasswordNextLogon
                    )
                {
                    // For these two codes no rule is run. The form comes back with
                    // UserMustChangeNextLogon set and the generic credentials message.
                    if (extendedError == 0x52E || extendedError == 0x532)
                    {
                        // SSEnabled and the description are reset first, so an exception inside
                        // the try below still leaves the view in a consistent state.
                        ViewBag.LoginID = EscapeSingleQuote(model.UserName ?? string.Empty);
                        ViewBag.SSEnabled = false;
                        var resetPasswordDescToEmbbed = string.Empty;
                        ViewBag.UserResetPasswordDescription = resetPasswordDescToEmbbed;

                        try
                        {

                            var comMgr = CommunicationMgr.GetCommunicationManager(true);
                            var inFreewareMode = comMgr.IsFreewareMode();
                            ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                            if(writeLogForAccessError)
                            {
                                ViewBag.SSEnabled = false;
                            }

                            resetPasswordDescToEmbbed = comMgr.GetParameterContent("GetResetPasswordDescription");
                            var javaScriptparameterContentToEmbedForUser = resetPasswordDescToEmbbed?.Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", string.Empty);
                            if (string.IsNullOrWhiteSpace(javaScriptparameterContentToEmbedForUser))
                            {
                                javaScriptparameterContentToEmbedForUser = " ";
                            }
                            else
                            {
                                javaScriptparameterContentToEmbedForUser = $"<div class=\\'text-left\\'>{javaScriptparameterContentToEmbedForUser}</div>";
                            }

                            ViewBag.UserResetPasswordDescription = javaScriptparameterContentToEmbedForUser;

                        }
                        catch (Exception ssStateEx)
                        {
                            ViewBag.SSEnabled = false;
                            Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                        }
                        ViewBag.UserMustChangeNextLogon = true;
                        ViewBag.ErrorMessageText = "Username or password is incorrect.";
                        return View("Login");
                    }
                    else if (extendedError == 0x773)
                    {
                        // For this code the password change goes through a reusable action rule.
                        // The values carry empty selected-object ids, the command id, the change
                        // flag, and the login id as typed rather than split. Both passwords are
                        // passed through DiffieHellman.EcDiffieHellman, with null sent as an empty
                        // string.
                        var extSetVals = new List<ExtSetVal>();
                        extSetVals.Add(new ExtSetVal { Id = "CyverexSelectedObjectsIds", Val = string.Empty });
                        extSetVals.Add(new ExtSetVal { Id = "CommandId", Val = "ff000000-ffff-0000-0000-000000000002" });
                        extSetVals.Add(new ExtSetVal { Id = "RunChangePasswordAtNextLogon", Val = System.Boolean.TrueString });
                        extSetVals.Add(new ExtSetVal { Id = "UserLoginId", Val = model.UserName });
                        extSetVals.Add(new ExtSetVal { Id = "NewPassword",
                            Val = DiffieHellman.EcDiffieHellman(model.NewPassword??string.Empty) });
                        extSetVals.Add(new ExtSetVal { Id = "OldPassword", Val = DiffieHellman.EcDiffieHellman(model.OldPassword??string.Empty) });

                        var ruleExecutionContext = new RuleExecutionContext();
                        // The first run is made with the ByPassPrivileges and SelfServiceCta
                        // flags. AddClientIpParam appends the client address to the same list
                        // before the run.
                        ruleExecutionContext.Flags = ExecutionFlagsEnum.ByPassPrivileges | ExecutionFlagsEnum.SelfServiceCta;
                        AddClientIpParam(extSetVals);
                        // An empty ErrorString means no error. The same object is reused and not
                        // reset for the second run, so the check after it only sees the outcome of
                        // that second run.
                        var returnedResult = new StandardOperationResult { ErrorString = string.Empty, MessageString = string.Empty };

                        try
                        {
                            var communicationMgr = CommunicationMgr.GetCommunicationManager(true);
                            var webCmdResult = communicationMgr
                                                    .RunReusableActionRuleSS(extSetVals, ruleExecutionContext);
                            // A null result sets the administration-service message. An error
                            // status with a non-blank message uses that message. Otherwise the
                            // JSON is read as a list of VlidationDataInfo, and the first entry
                            // with Operation "Validate" and Status "Failed" supplies the error.
                            // JSON that cannot be parsed is ignored and counts as no error.
                            if (webCmdResult != null)
                            {
                                if (webCmdResult.OperationStatus.HasFlag(OperationStatusEnum.Error)
                                    && !string.IsNullOrWhiteSpace(webCmdResult.Message))
                                {
                                        returnedResult.ErrorString = webCmdResult.Message;
                                }
                                else
                                {
                                    if (!string.IsNullOrWhiteSpace(webCmdResult.JsonResultData))
                                    {
                                        try
                                        {
                                            var resultData = JsonConvert.DeserializeObject<List<VlidationDataInfo>>(webCmdResult.JsonResultData);
                                            if (resultData != null)
                                            {
                                                var validateOperation = resultData.Find(z => z.Operation == "Validate" && z.Status == "Failed");
                                                if (validateOperation != null && !string.IsNullOrWhiteSpace(validateOperation.Error))
                                                {
                                                    returnedResult.ErrorString = validateOperation.Error;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            else
                                returnedResult.ErrorString = Strings.Thereisaproblemwiththeadministrationservice;
                        }
                        catch (Exception exChange)
                        {
                            // A message containing "net.tcp:" is replaced by the localized net.tcp
                            // error text. Any other message is shown as it is.
                            if (!string.IsNullOrWhiteSpace(exChange.Message)
                                && exChange.Message.Contains("net.tcp:"))
                                returnedResult.ErrorString = Strings.netTcpError;
                            else
                                returnedResult.ErrorString = exChange.Message;
                        }
                        // The first run reported an error. The form is shown again with that error
                        // and the change prompt still on.
                        if (!string.IsNullOrWhiteSpace(returnedResult.ErrorString))
                        {
                            ViewBag.LoginID = EscapeSingleQuote(model.UserName ?? string.Empty);
                            ViewBag.SSEnabled = false;
                            var resetPasswordDescToEmbbed = string.Empty;
                            ViewBag.UserResetPasswordDescription = resetPasswordDescToEmbbed;

                            try
                            {
                                var comMgr = CommunicationMgr.GetCommunicationManager(true);
                                var inFreewareMode = comMgr.IsFreewareMode();
                                ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                                if (writeLogForAccessError)
                                {
                                    ViewBag.SSEnabled = false;
                                }

                                resetPasswordDescToEmbbed = comMgr.GetParameterContent("GetResetPasswordDescription");
                                var javaScriptparameterContentToEmbedForUser = resetPasswordDescToEmbbed?.Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", string.Empty);
                                if (string.IsNullOrWhiteSpace(javaScriptparameterContentToEmbedForUser))
                                {
                                    javaScriptparameterContentToEmbedForUser = " ";
                                }
                                else
                                {
                                    javaScriptparameterContentToEmbedForUser = $"<div class=\\'text-left\\'>{javaScriptparameterContentToEmbedForUser}</div>";
                                }

                                ViewBag.UserResetPasswordDescription = javaScriptparameterContentToEmbedForUser;

                            }
                            catch (Exception ssStateEx)
                            {
                                ViewBag.SSEnabled = false;
                                Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                            }

                            ViewBag.UserMustChangeNextLogon = true;
                            ViewBag.ErrorMessageText = returnedResult.ErrorString;
                            return View("Login");
                        }
                        else
                        {
                            try
                            {
                                var commandMgr = CommunicationMgr.GetCommunicationManager(true);
                                // The second run sends the same values with only the Verbose flag.
                                var webCmdResult = commandMgr
                                                        .RunReusableActionRuleSS(extSetVals, new RuleExecutionContext { Flags = ExecutionFlagsEnum.Verbose });
                                if (webCmdResult != null)
                                {
                                    if (webCmdResult.OperationStatus.HasFlag(OperationStatusEnum.Error)
                                        && !string.IsNullOrWhiteSpace(webCmdResult.Message))
                                    {
                                            returnedResult.ErrorString = webCmdResult.Message;
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(webCmdResult.JsonResultData))
                                        {
                                            try
                                            {
                                                var resultData = JsonConvert.DeserializeObject<List<VlidationDataInfo>>(webCmdResult.JsonResultData);
                                                if (resultData != null)
                                                {
                                                    // This run also counts a failed "Set Password" entry
                                                    // as an error, not only a failed "Validate" entry.
                                                    var validateOrSetPasswordOperation = resultData.Find(z => (z.Operation == "Validate" || z.Operation == "Set Password") && z.Status == "Failed");
                                                    if (validateOrSetPasswordOperation != null && !string.IsNullOrWhiteSpace(validateOrSetPasswordOperation.Error))
                                                    {
                                                        returnedResult.ErrorString = validateOrSetPasswordOperation.Error;
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                    }
                                }

                                else
                                    returnedResult.ErrorString = Strings.Thereisaproblemwiththeadministrationservice;
                            }
                            catch (Exception exChange)
                            {
                                if (!string.IsNullOrWhiteSpace(exChange.Message)
                                    && exChange.Message.Contains("net.tcp:"))
                                    returnedResult.ErrorString = Strings.netTcpError;
                                else
                                    returnedResult.ErrorString = exChange.Message;
                            }
                            // The second run failed. The form is shown again with the change
                            // prompt and the error text.
                            if (!string.IsNullOrWhiteSpace(returnedResult.ErrorString))
                            {
                                ViewBag.LoginID = EscapeSingleQuote(model.UserName ?? string.Empty);
                                ViewBag.SSEnabled = false;
                                var resetPasswordDescToEmbbed = string.Empty;
                                ViewBag.UserResetPasswordDescription = resetPasswordDescToEmbbed;

                                try
                                {
                                    var comMgr = CommunicationMgr.GetCommunicationManager(true);
                                    var inFreewareMode = comMgr.IsFreewareMode();
                                    ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                                    if (writeLogForAccessError)
                                    {
                                        ViewBag.SSEnabled = false;
                                    }

                                    resetPasswordDescToEmbbed = comMgr.GetParameterContent("GetResetPasswordDescription");
                                    var javaScriptparameterContentToEmbedForUser = resetPasswordDescToEmbbed?.Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", string.Empty);
                                    if (string.IsNullOrWhiteSpace(javaScriptparameterContentToEmbedForUser))
                                    {
                                        javaScriptparameterContentToEmbedForUser = " ";
                                    }
                                    else
                                    {
                                        javaScriptparameterContentToEmbedForUser = $"<div class=\\'text-left\\'>{javaScriptparameterContentToEmbedForUser}</div>";
                                    }

                                    ViewBag.UserResetPasswordDescription = javaScriptparameterContentToEmbedForUser;

                                }
                                catch (Exception ssStateEx)
                                {
                                    ViewBag.SSEnabled = false;
                                    Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                                }

                                ViewBag.UserMustChangeNextLogon = true;
                                ViewBag.ErrorMessageText = returnedResult.ErrorString;
                                return View("Login");
                            }
                            else
                            {
                                // Both runs succeeded, so the user is checked again with
                                // NewPassword. authOk and extendedError are replaced, and the new
                                // outcome falls through to the checks below.
                                dirPrincipal = WinAuthExtensions.AuthWinUser(this.Response, userName, userDomain, model.NewPassword, out displayName, out extendedError);
                                authOk = dirPrincipal != null;
                            }
                        }
                    }
                }

                // Reached when authentication still fails with this code while the setting is on.
                // This includes the case where the user did not ask to change the password. The
                // form prompts for a change with empty error text instead of reporting bad
                // credentials.
                if (!authOk && webSettings != null
                    && webSettings.SupportPasswordChangeNextLogon
                    && extendedError == 0x773)
                {
                    ViewBag.LoginID = EscapeSingleQuote(model.UserName ?? string.Empty);
                    ViewBag.SSEnabled = false;
                    var resetPasswordDescToEmbbed = string.Empty;
                    ViewBag.UserResetPasswordDescription = resetPasswordDescToEmbbed;

                    try
                    {
                        var comMgr = CommunicationMgr.GetCommunicationManager(true);
                        var inFreewareMode = comMgr.IsFreewareMode();
                        ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                        if (writeLogForAccessError)
                        {
                            ViewBag.SSEnabled = false;
                        }

                        resetPasswordDescToEmbbed = comMgr.GetParameterContent("GetResetPasswordDescription");
                        var javaScriptparameterContentToEmbedForUser = resetPasswordDescToEmbbed?.Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", string.Empty);
                                if (string.IsNullOrWhiteSpace(javaScriptparameterContentToEmbedForUser))
                                {
                                    javaScriptparameterContentToEmbedForUser = " ";
                                }
                                else
                                {
                                    javaScriptparameterContentToEmbedForUser = $"<div class=\\'text-left\\'>{javaScriptparameterContentToEmbedForUser}</div>";
                                }

                        ViewBag.UserResetPasswordDescription = javaScriptparameterContentToEmbedForUser;

                    }
                    catch (Exception ssStateEx)
                    {
                        ViewBag.SSEnabled = false;
                        Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                    }

                    ViewBag.UserMustChangeNextLogon = true;
                    ViewBag.ErrorMessageText = "";
                    return View("Login");
                }
                if (authOk)
                {
                    // Called with the cache and the principal's Windows identity before the new
                    // cache entry is stored.
                    AuthHelper.RemoveWinIdentity(PwdCache, dirPrincipal.GetWinIdentity());
                    // successful sign on.......
                    var lowerCasedUser = model.UserName.Trim().ToLower();
                    // The new GUID, as a lower-case string, is both UserInfo.Id and the PwdCache
                    // key. UserName and Domain hold the split parts. LoginId prefers the
                    // principal's identity name over the name as typed.
                    var id = Guid.NewGuid();
                    var ui = new UserInfo
                    {
                        UserName = userName,

                        Domain = userDomain,
                        Id = id.ToString().ToLower(),
                        LoginId = dirPrincipal?.Identity?.Name ?? model.UserName,
                        DisplayName = displayName,
                        AuthType = AuthenticationFlow.ExplicitCredentials
                    };

                    // Issued uses local time. The password is trimmed and turned into a
                    // SecureString with MakeSecure, and a null password gives an empty
                    // SecureString. Under change-at-next-logon this holds NewPassword, because
                    // model.Password was overwritten earlier.
                    PwdCache[ui.Id] = new PwdInfo
                    {
                        Issued = DateTime.Now,
                        Pwd = model.Password == null ? new System.Security.SecureString() : model.Password.Trim().MakeSecure()
                        ,
                        UserInfoData = ui,
                        AdminPrincipal = dirPrincipal
                    };
                    // SignIn gets the trimmed, lower-cased name exactly as typed, not the
                    // domain-qualified or split form, together with rememberMe.
                    SignIn(ui, lowerCasedUser, rememberMe);

                    // A non-blank model.Redirect wins over the returnUrl argument.
                    // RedirectManager.UrlFromReturnUrl then works out the final target, given the
                    // ProhibitedUrls list.
                    var retUrl = returnUrl;
                    if (!string.IsNullOrWhiteSpace(model.Redirect))
                        retUrl = model.Redirect;
                    return Redirect(RedirectManager.UrlFromReturnUrl(Url, retUrl, ProhibitedUrls));
                }

                // Plain credential failure shows the generic message. Unlike the change paths,
                // this path does not set the reset-password description.
                ViewBag.LoginID = EscapeSingleQuote(model.UserName ?? string.Empty);
                ViewBag.SSEnabled = false;

                try
                {
                    var comMgr = CommunicationMgr.GetCommunicationManager(true);
                    var inFreewareMode = comMgr.IsFreewareMode();
                    ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                    if (writeLogForAccessError)
                    {
                        ViewBag.SSEnabled = false;
                    }

                } catch (Exception ssStateEx)
                {
                    ViewBag.SSEnabled = false;
                    Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable: {ssStateEx.Message}");
                }

                ViewBag.ErrorMessageText = "Username or password is incorrect.";
                return View("Login");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here. It is logged, the self-service
                // state is worked out again, and the exception message is shown as the error.
                Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable1: {ex.Message}");
                ViewBag.SSEnabled = false;

                try
                {
                    var comMgr = CommunicationMgr.GetCommunicationManager(true);
                    var inFreewareMode = comMgr.IsFreewareMode();
                    ViewBag.SSEnabled = comMgr.IsSelfServiceEnable() && !inFreewareMode;
                    if (writeLogForAccessError)
                    {
                        ViewBag.SSEnabled = false;
                    }
                }
                catch (Exception ssStateEx)
                {
                    ViewBag.SSEnabled = false;
                    Response.AppendToLog($"[CyverexError]Login-IsSelfServiceEnable2: {ssStateEx.Message}");
                }
                ViewBag.ErrorMessageText = ex.Message;
                // model is null-checked here because the exception may have come from the model
                // itself.
                ViewBag.LoginID = EscapeSingleQuote(model != null && model.UserName != null ? model.UserName : string.Empty);
                // Logoff clears the session, request and response state before the login view is
                // returned, so a partly completed sign-in is not left active.
                Logoff(Session, Request, Response);
                return View("Login");
            }
        }
    }
}
