/*
 * Adds account-password operations against a directory server to the PowerShell host class, along
 * with a license cache built once per host, a launcher for a registration run, a database vacuum
 * call and the PSHost members the runtime queries. Passwords are set in one of two ways: an ADSI
 * DirectoryEntry invoke (SetPassword or ChangePassword), or a raw LDAP modify of unicodePwd. The
 * LDAP paths turn server errors into readable text through GetDirectoryOperationExceptionMessage
 * or TranslateEx. Every password method catches its own failures and returns a string, so callers
 * read the returned text rather than catching exceptions.
 */
using log4net;
using Microsoft.CSharp;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.ComponentModel;
using Cyverex.PolicyManager.Common.Config;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Services;
using Cyverex.PolicyManager.Common.Utils;
using Cyverex.PolicyManager.Common.Utils.Logging;
using Cyverex.PolicyManager.Licenses;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Internal;
using System.Management.Automation.Host;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Text;
using DS = System.DirectoryServices;

namespace Cyverex.PolicyManager
{
    //More info see http://msdn.microsoft.com/en-us/library/system.management.automation.host.pshost.aspx
    //for use with Powershell MA you need to use  System.Management.Automation.Host
    partial class CPSHost : PSHost
    {
        /// <summary>
        /// Exposes the private lazy property, so the first call anywhere triggers the load from
        /// disk.
        /// </summary>
        public Licenses.LicenseCache GetLicenseCache()
        {
            return LicenseCache;
        }
        /// <summary>
        /// Double-checked lock: the cache is fully configured and reloaded in a local before being
        /// assigned, so another thread passing the outer null check never sees a half-loaded cache.
        /// </summary>
        private Licenses.LicenseCache LicenseCache
        {
            get
            {
                if (_licenseCache == null)
                {
                    lock (this)
                    {
                        if (_licenseCache == null)
                        {
                            LicenseCache cache = new LicenseCache();
                            // With no database manager, or no matching setting,
                            // LicenseCacheFilePath is left at whatever LicenseCache sets by
                            // default.
                            if (_dbManager != null)
                            {
                                List<ExtSetVal> settings = _dbManager.GetExtSettings("Office365Ext");
                                if (settings != null && settings.Count > 0)
                                {
                                    ExtSetVal setting = settings.Find(s => s.Id == "Office365_LicenseDef");
                                    // The configured path is used only if it names an existing
                                    // file; a missing file is ignored without any log entry.
                                    if (setting != null && !string.IsNullOrWhiteSpace(setting.Val) && File.Exists(setting.Val))
                                    {
                                        cache.LicenseNamesXmlFilePath = setting.Val;
                                    }
                                }
                            }
                            string appPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
                            if (appPath.StartsWith("file:///"))
                                appPath = appPath.Remove(0, 8);
                            cache.Reload(System.IO.Path.GetDirectoryName(appPath));
                            _licenseCache = cache;
                        }
                    }
                }
                return _licenseCache;
            }
        }

        /// <summary>
        /// Runs the service's own executable with the single argument RegisterAzureApplication and
        /// blocks the caller until that process exits.
        /// </summary>
        public void RunAzureApplicationRegistration()
        {
            var log = PolicyManagerWindowsService.GetLog();
            log.Trace("RunAzureApplicationRegistration>>");
            var appPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (appPath.StartsWith("file:///"))
                appPath = appPath.Remove(0, 8);

            // Process.Start can return null, for example when an existing process is reused; in
            // that case the method returns without waiting.
            var webApp = System.Diagnostics.Process.Start(appPath, "RegisterAzureApplication");
            if (webApp != null)
            {
                webApp.WaitForExit();
                webApp.Close();
            }

            log.Trace("RunAzureApplicationRegistration<<");
        }

        /// <summary>
        /// Unlike LicenseCache, this does not check _dbManager for null, so the manager must be set
        /// before this is called.
        /// </summary>
        public void Vacuum(bool ignoreLargeFile=true)
        {
            var log = PolicyManagerWindowsService.GetLog();
            log.Trace("Vacuum>>:{0}", ignoreLargeFile);
            _dbManager.Vacuum(ignoreLargeFile);
            log.Trace("Vacuum<<");
        }
  
        /// <summary>
        /// ADSI path: a null oldPassword performs an administrative reset, while a supplied one
        /// performs a user-style change that needs the current password. It returns an empty string
        /// on success or the exception message on failure.
        /// </summary>
        public string SetADAccountPasswordFix(string userDN, string dc, PSCredential cred, SecureString newPassword, SecureString oldPassword = null)
        {
            string resVal = string.Empty;
            try
            {
                // Drops a port suffix, so "dc01:636" becomes "dc01" before the ADsPath is built.
                if(dc.Contains(":"))
                {
                    dc = dc.Split(':')[0];
                }
                // In an ADsPath a "/" separates the server from the DN, so slashes inside the DN
                // are escaped; for example, CN=A/B,DC=x becomes CN=A\/B,DC=x.
                using (var entry = new DirectoryEntry(string.Format("LDAP://{0}/{1}", dc, userDN.Replace("/", @"\/"))))
                {
                    // An empty user name leaves the entry to bind with the service process's own
                    // credentials.
                    if (!string.IsNullOrWhiteSpace(cred.UserName))
                    {
                        entry.Username = cred.UserName;
                        entry.Password = cred.GetNetworkCredential().Password;
                    }
                    entry.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Sealing | AuthenticationTypes.ServerBind;
                    if (oldPassword == null)
                    {
                        // ToInsecureStr turns the SecureString into plain text, which lives on
                        // the managed heap until it is collected.
                        entry.Invoke("SetPassword", new object[]{ newPassword.ToInsecureStr()});
                        PolicyManagerWindowsService.GetLog().Trace("SetPassword");
                    }
                    else
                    {
                        entry.Invoke("ChangePassword", new object[] { oldPassword.ToInsecureStr(), newPassword.ToInsecureStr() });
                        PolicyManagerWindowsService.GetLog().Trace("ChangePassword");
                    }
                    // The invoke has already been sent to the server; CommitChanges flushes any
                    // cached property changes on the entry.
                    entry.CommitChanges();
                    entry.Dispose();
                }
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SetADAccountPasswordFix>>");
                resVal = ex.Message;
            }
            return resVal;
        }

        /// <summary>
        /// LDAP path: it writes unicodePwd directly. It returns an empty string on success or
        /// "Failed to update user password. Details: ..." on any failure, including a failed bind.
        /// </summary>
        public string SetADAccountPasswordFix(string userDN, string server, PSCredential cred, System.Security.SecureString newPassword, bool enforcePwdHistory)
        {
            var log = PolicyManagerWindowsService.GetLog();
            log.Trace("SetADAccountPasswordFix>>, enforcePwdHistory: {0}", enforcePwdHistory);
            string resVal = string.Empty;
            try
            {
                using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(server), cred.GetNetworkCredential()))
                {
                    // Sealing (every write) and protocol version 3 (the history check) are requested before Bind because
                    // the session options only take effect when the connection is set up. A
                    // unicodePwd write is refused on an unencrypted connection.
                    connection.SessionOptions.Sealing = true;
                    // The version is raised only when history enforcement is requested, and never
                    // lowered.
                    if (enforcePwdHistory)
                    {
                        if (connection.SessionOptions.ProtocolVersion < 3)
                            connection.SessionOptions.ProtocolVersion = 3;
                    }
                    try
                    {
                        // A bind failure is rethrown as a plain Exception carrying the same
                        // message, so the outer catch adds the "Failed to update..." prefix.
                        connection.Bind();
                    }
                    catch(Exception ex)
                    {
                        string errorMessage = $"{ex.Message}";
                        log.Trace("Reason: LDAP connection bind failed. Details: {0}", ex.Message);
                        throw new Exception(errorMessage);
                    }
                    // The options are read back after Bind because the negotiated session may not
                    // keep what was requested; enforcement stops with an error rather than sending
                    // the request without them.
                    if (enforcePwdHistory)
                    {
                        if(connection.SessionOptions.ProtocolVersion < 3)
                        {
                            throw new  Exception($"Cannot enforce LDAP protocol version 3 or above on the target DC");
                        }
                        if (!connection.SessionOptions.Sealing)
                        {
                            throw new Exception($"Secure connection cannot be established to the target DC");
                        }
                    }
                    // The unicodePwd value must be the password wrapped in double quotes and
                    // encoded as UTF-16LE. For example, abc becomes "abc", which is 5 characters
                    // and 10 bytes.
                    DirectoryAttributeModification mod = new DirectoryAttributeModification();
                    mod.Name = "unicodePwd";
                    // The BSTR copy is zeroed and freed in finally even if encoding throws; the
                    // managed string produced by PtrToStringAuto is not cleared.
                    IntPtr pwdBstr = Marshal.SecureStringToBSTR(newPassword);
                    try
                    {
                        mod.Add(Encoding.Unicode.GetBytes(String.Format("\"{0}\"", Marshal.PtrToStringAuto(pwdBstr))));
                    }
                    finally
                    {
                        Marshal.ZeroFreeBSTR(pwdBstr);
                    }
                    // A single Replace of unicodePwd is the reset form, which does not need the
                    // old password.
                    mod.Operation = DirectoryAttributeOperation.Replace;
                    DirectoryAttributeModification[] dirmod = new DirectoryAttributeModification[] { mod };
                    ModifyRequest rest = new ModifyRequest(userDN, dirmod);
                    if (enforcePwdHistory)
                    {
                        // The control value is a BER sequence holding the integer 1. The control
                        // is marked non-critical, so a server that does not recognise it may
                        // ignore it instead of rejecting the request.
                        var value = BerConverter.Encode("{i}", 1);
                        DirectoryControl control = new DirectoryControl("1.2.840.113556.1.4.2239", value, false, true);
                        rest.Controls.Add(control);
                    }
                    try
                    {
                        // Only DirectoryOperationException is translated here; any other failure
                        // reaches the outer catch with its own message.
                        connection.SendRequest(rest);
                    }
                    catch (DirectoryOperationException doEx)
                    {
                        string exMessage = GetDirectoryOperationExceptionMessage(doEx);
                        log.Trace("Reason: Send modification request failed.Details: {0}", exMessage);
                        throw new Exception($"{exMessage}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The server, the full exception and the message are logged separately, and only
                // the message reaches the caller.
                log.Trace("SetADAccountPasswordFix | Server: {0}", server);
                log.Trace(ex, "SetADAccountPasswordFix");
                log.Trace("SetADAccountPasswordFix: {0}", ex.Message);
                resVal = $"Failed to update user password. Details: {ex.Message}";
            }
            log.Trace("SetADAccountPasswordFix<<");
            return resVal;
        }

        /// <summary>
        /// Picks the most specific text available: the Win32 message when the server's ErrorMessage
        /// starts with a parsable hex code, otherwise the ErrorMessage, otherwise the exception
        /// message.
        /// </summary>
        private string GetDirectoryOperationExceptionMessage(DirectoryOperationException doEx)
        {
            var exMessage = doEx.Message ?? "";

            var messageToLog = exMessage;
            string win32Message = "";
            string doResMessage = "";
            if (doEx.Response != null && !string.IsNullOrWhiteSpace(doEx.Response.ErrorMessage))
            {
                doResMessage = doEx.Response.ErrorMessage;
                messageToLog = doResMessage;

                // The code is the text before the first colon, read as hex; for example,
                // "0000001F: ..." gives 31. With no colon, the whole string is tried and usually
                // fails to parse.
                string win32MessageCode = doResMessage.Split(':')[0];
                int win32MessageCodeNumber = 0;
                if (int.TryParse(win32MessageCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out win32MessageCodeNumber))
                {
                    try
                    {
                        Win32Exception win32ex = new Win32Exception(win32MessageCodeNumber);
                        if (!string.IsNullOrWhiteSpace(win32ex.Message))
                        {
                            win32Message = win32ex.Message;
                            messageToLog = win32Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("GetDirectoryOperationExceptionMessage: Win32Exception doesn't created. Details: {0}", ex.Message);
                    }
                }
            }
            // All three candidate messages are logged for diagnosis, although only one is
            // returned.
            string msg = $"[Message: {exMessage}], [ResponseMessage: {doResMessage}], [Win32Message: {win32Message}]";
            PolicyManagerWindowsService.GetLog().Trace("GetDirectoryOperationExceptionMessage: DirectoryOperationException messages: {0}", msg);
            return messageToLog;
        }

        /// <summary>
        /// Variant of the LDAP path. It always forces version 3, skips the post-bind checks, and
        /// returns TranslateEx's report, which is non-empty even on success. Bind or setup failures
        /// return the raw exception message.
        /// </summary>
        public string SetADAccountPasswordFix1(string userDN, string server, PSCredential cred, System.Security.SecureString newPassword, bool enforcePwdHistory)
        {
            string resVal = string.Empty;
            try
            {
                using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(server), cred.GetNetworkCredential()))
                {
                    connection.SessionOptions.Sealing = true;
                    connection.SessionOptions.ProtocolVersion=3;
                    connection.Bind();

                    DirectoryAttributeModification mod = new DirectoryAttributeModification();
                    mod.Name = "unicodePwd";
                    IntPtr pwdBstr = Marshal.SecureStringToBSTR(newPassword);
                    try
                    {
                        mod.Add(Encoding.Unicode.GetBytes(String.Format("\"{0}\"", Marshal.PtrToStringAuto(pwdBstr))));
                    }
                    finally
                    {
                        Marshal.ZeroFreeBSTR(pwdBstr);
                    }
                    mod.Operation = DirectoryAttributeOperation.Replace;
                    DirectoryAttributeModification[] dirmod = new DirectoryAttributeModification[] { mod };
                    ModifyRequest rest = new ModifyRequest(userDN, dirmod);
                    if (enforcePwdHistory)
                    {
                        var value = BerConverter.Encode("{i}", 1);
                        DirectoryControl control = new DirectoryControl("1.2.840.113556.1.4.2239", value, false, true);
                        rest.Controls.Add(control);
                    }

                    // The response stays null when SendRequest throws, so TranslateEx then builds
                    // its text from the exception alone.
                    DirectoryResponse response = null;
                    try
                    {
                        response = connection.SendRequest(rest);
                        resVal = TranslateEx(response, null, userDN);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        resVal = TranslateEx(response, ex, userDN);
                    }
                    catch (Exception ex)
                    {
                        resVal = TranslateEx(response, ex, userDN);
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SetADAccountPasswordFix>>");
                resVal = ex.Message;
            }
            return resVal;
        }

        /// <summary>
        /// Builds a report line. A successful response gives "Update pwd result: Success" followed
        /// by the DN. A DirectoryOperationException adds its result code, plus the Win32 text when
        /// the error code parses. Any other exception gives a generic Error line with its message.
        /// A non-success response with no exception yields an empty string.
        /// </summary>
        static string TranslateEx(DirectoryResponse dr, Exception ex, string dn)
        {
            string result = "";

            // True only when a response exists and its code is Success; any other code, or a null
            // response, falls through to the exception branches.
            bool hasDirResult = dr != null ? ResultCode.Success == dr.ResultCode ? true : false : false;
            if (hasDirResult)
            {
                result = string.Format("Update pwd result: {0} \n\tfor {1}\n", dr.ResultCode.ToString(), dn);
            }
            else if (ex != null && !hasDirResult)
            {
                if (ex is DirectoryOperationException)
                {
                    DirectoryOperationException doex = (DirectoryOperationException)ex;
                    result = string.Format("Update pwd result: {0} \n\tfor {1}\n", doex.Response.ResultCode.ToString(), dn);
                    string message = doex.Response.ErrorMessage.Split(':')[0];
                    int id = 0;
                    // Same hex-prefix parse as GetDirectoryOperationExceptionMessage; if
                    // Win32Exception cannot be built, the raw server text is used instead.
                    if (int.TryParse(message, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id))
                    {
                        try
                        {
                            Win32Exception wex = new Win32Exception(id);
                            result += string.Format("{0} ({1}) [{2}]\n", wex.Message, doex.Response.ErrorMessage, doex.Message);
                        }
                        catch
                        {
                            result += string.Format("{0} [{1}]\n", doex.Response.ErrorMessage, doex.Message);
                        }
                    }
                    else
                    {
                        result += string.Format("{0} [{1}]\n", doex.Response.ErrorMessage, doex.Message);
                    }
                }
                else
                {
                    result = string.Format("Update pwd result: Error \n\tfor {0}\n", dn);
                    result += string.Format("{0}\n", ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the cultures stored in the host's fields, so scripts run under those values
        /// rather than the current thread's.
        /// </summary>
        public override CultureInfo CurrentCulture
        {
            get { return this.originalCultureInfo; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return this.originalUICultureInfo; }
        }

        /// <summary>
        /// Nested prompts are not supported by this host; the call is logged and then throws.
        /// </summary>
        public override void EnterNestedPrompt()
        {
            PolicyManagerWindowsService.GetLog().Trace("EnterNestedPrompt");
            throw new System.NotImplementedException("The method or operation is not implemented.");
        }

        public override void ExitNestedPrompt()
        {
            PolicyManagerWindowsService.GetLog().Trace("ExitNestedPrompt");
            throw new System.NotImplementedException("The method or operation is not implemented.");
        }

        public override Guid InstanceId
        {
            get { return CPSHost.instanceId; }
        }

        public override string Name
        {
            get { return "CPSHost"; }
        }

        /// <summary>
        /// Application start and end notifications need no action in this host.
        /// </summary>
        public override void NotifyBeginApplication()
        {
            return;
        }

        public override void NotifyEndApplication()
        {
            return;
        }

        /// <summary>
        /// Only records the request on program; the host itself does not stop anything here.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            program.ShouldExit = true;
            program.ExitCode = exitCode;
        }

        public override PSHostUserInterface UI
        {
            get { return this._uiProxy; }
        }

        public override Version Version
        {
            get { return new Version(1, 0, 0, 0); }
        }

        /// <summary>
        /// Matches the command and parameter names exactly, using a case-sensitive culture
        /// comparison. It returns the first matching parameter, or null. An error is logged only
        /// when the command is missing, not when the parameter is.
        /// </summary>
        public static System.Management.Automation.ParameterMetadata GetParamInfo(string cmdLetName, string paramName, List<CommandInfo> cmdInfos)
        {
            var cmdInfo = cmdInfos.Find(t => string.Compare(t.Name, cmdLetName) == 0);
            if (cmdInfo != null)
            {
                var paramInfos = cmdInfo.Parameters.Where(t => string.Compare(t.Key, paramName) == 0);
                foreach (var paramInfo in paramInfos)
                    return paramInfo.Value;
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Error("Can't find command information:{0}>>", cmdLetName);
            }
            return null;
        }

        #region Helper methods

        /// <summary>
        /// Removes characters that are not usable in a variable name; for example,
        /// "Office365.Ext-1" becomes "Office365Ext1".
        /// </summary>
        public static string VarNameFromExt(string extId)
        {
            return extId.Replace(".", "").Replace("$", "").Replace("-", "").Replace("=", "").Replace("!", "").Replace("~", "").Replace("@", "");
        }

        /// <summary>
        /// Publishes one boolean session variable per extension, named "&lt;sanitised
        /// id&gt;_IsEnabled", into the runspace of the given PowerShell instance.
        /// </summary>
        public static void InitExtEnabledVariable(System.Management.Automation.PowerShell psHost, IEnumerable<KeyValuePair<string, bool>> statuses)
        {
            if (statuses == null)
                return;
            PolicyManagerWindowsService.GetLog().Trace("InitExtEnabledVariable>>");
            foreach (var kvp in statuses)
            {
                var extId = kvp.Key;
                // Blank ids are skipped. Ids that sanitise to the same name overwrite each other,
                // so the last one in the sequence wins.
                if (string.IsNullOrWhiteSpace(extId))
                    continue;
                var varEnableName = $"{VarNameFromExt(extId)}_IsEnabled";
                var extState = kvp.Value;
                PolicyManagerWindowsService.GetLog().Trace("InitExtEnabledVariable - varEnableName, {0} - {1}", varEnableName, extState);
                psHost.Runspace.SessionStateProxy.SetVariable(varEnableName, extState);
            }
            PolicyManagerWindowsService.GetLog().Trace("InitExtEnabledVariable<<");
        }
        #endregion
    }
}
