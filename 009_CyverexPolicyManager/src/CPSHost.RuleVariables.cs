/*
 * Fills the session state of a PowerShell instance's runspace with variables taken from
 * caller-supplied form parameters, the rule, the stored general and web settings, and every stored
 * setting of each extension. The steps run in a fixed order, so a later SetVariable with the same
 * name replaces an earlier one. Stored credential XML becomes a PSCredential. Some extension
 * values go through PowerShell itself: condition holders, generation expressions, bracketed string
 * values and strings with $( ) subexpressions are passed to Set-Variable scripts that run on the
 * same PowerShell instance. Failures are logged, and the method moves on to the next value without
 * throwing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AD.Management;
using Cyverex.PolicyManager.Common.AD.WPF;
using Cyverex.PolicyManager.Common.AD.WPF.Controls;
using Cyverex.PolicyManager.Common.AD.WPF.Controls.BaseControls;
using Cyverex.PolicyManager.Common.AD.WPF.Controls.Display.Grid;
using Cyverex.PolicyManager.Common.ChangeMonitoring;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.PoSh;
using Cyverex.PolicyManager.Common.ReportPolicSetiingtRule;


namespace Cyverex.PolicyManager
{
    partial class CPSHost : PSHost
    {
        #region Static members

        public static void InitVariables(PowerShell psHost, IEnumerable<PmExtension> pmExt, DbManager db, PSQueryPolicyRule rule, List<ExtSetVal> additionalParameterss)
        {
            // Works on the result of ObjectCopier.Clone rather than on the caller's list. A null
            // list stays null, and the parameter loop below is skipped.
            var additionalParams = additionalParameterss == null ? null : ObjectCopier.Clone(additionalParameterss);

            if (additionalParams != null && additionalParams.Count > 0)
            {
                foreach (var app in additionalParams)
                {
                    // The CyverexSelectedObjectsIds entry does not become a plain string variable.
                    // It becomes a collection of PSObjects built from its semicolon-separated ids.
                    if (!string.IsNullOrWhiteSpace(app.Id) && app.Id == "CyverexSelectedObjectsIds" && !string.IsNullOrWhiteSpace(app.Val))
                    {
                        // The variable is set only after every id has been processed. An exception
                        // part-way through logs a trace and leaves CyverexSelectedObjectsIds
                        // unassigned.
                        try
                        {
                            PolicyManagerWindowsService.GetLog().Trace("{0}>>", "CyverexSelectedObjectsIds");
                            var psObjcol = new Collection<PSObject>();

                            var ids = app.Val.Split(new[] { ';' });

                            foreach (var id in ids)
                            {

                                // Each raw id goes through DataProtector.GetProtectedData. An id
                                // whose result is null or whitespace is traced as invalid and
                                // skipped, so the collection can end up shorter than the id list.
                                var objId = DataProtector.GetProtectedData(id);

                                if (string.IsNullOrWhiteSpace(objId))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace($"INVALID ID >> {id}");
                                    continue;
                                }

                                var o = new PSObject();

                                var oId = objId;
                                var oDN = string.Empty;
                                var oView = string.Empty;
                                var oActionView = string.Empty;
                                var oGCView = string.Empty;
                                var oTag = string.Empty;
                                var oGuardianId = string.Empty;

                                // A value that contains the "[>|<]" separator is split into
                                // positional fields. Example: "a[>|<]b" gives ObjectId "a" and
                                // ObjectDN "b", and the other fields stay empty. Any value holding
                                // the separator has at least two parts, so ar[1] always exists.
                                // Three to five parts fill only the id and DN. Six parts also fill
                                // the view, action, GC view and tag fields, and a seventh part
                                // adds GuardianId.
                                if (oId.Contains("[>|<]"))
                                {
                                    var ar = objId.Replace("[>|<]", "\n").Split('\n');
                                    oId = ar[0];
                                    oDN = ar[1];
                                    if (ar.Count() >= 6)
                                    {
                                        oView = ar[2];
                                        oActionView = ar[3];
                                        oGCView = ar[4];
                                        oTag = ar[5];
                                    }
                                    if (ar.Length >= 7)
                                    {
                                        oGuardianId = ar[6];
                                    }
                                }

                                // Every object gets all seven note properties, even empty ones, so
                                // scripts can read any property without checking whether it
                                // exists.
                                o.Properties.Add(new PSNoteProperty("ObjectId", oId));
                                o.Properties.Add(new PSNoteProperty("ObjectDN", oDN));
                                o.Properties.Add(new PSNoteProperty("ObjectViewId", oView));
                                o.Properties.Add(new PSNoteProperty("ObjectActionId", oActionView));
                                o.Properties.Add(new PSNoteProperty("ObjectGCViewId", oGCView));
                                o.Properties.Add(new PSNoteProperty("ObjectTag", oTag));
                                o.Properties.Add(new PSNoteProperty("GuardianId", oGuardianId));

                                // The IsTraceEnabled check skips building the long interpolated
                                // message when tracing is off.
                                if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace($"ID:{oId}>>DN:{oDN} ViewID:{oView} ActionID:{oActionView} GCViewID:{oGCView} Tag:{oTag} GuardianId:{oGuardianId}");
                                }
                                
                                psObjcol.Add(o);
                            }

                            psHost.Runspace.SessionStateProxy.SetVariable("CyverexSelectedObjectsIds", psObjcol);
                            
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, "InitVariables>");

                        }

                        // Skips the generic SetVariable below, so the collection assigned above is
                        // not overwritten by the raw string.
                        continue;
                    }

                    // Entries with a blank Id are dropped without a trace. Any other Id becomes a
                    // string variable of that exact name.
                    if (string.IsNullOrWhiteSpace(app.Id)) continue;

                    psHost.Runspace.SessionStateProxy.SetVariable(app.Id, app.Val);

                    // The value is logged only when the Id contains no "Password" text and is not
                    // listed in ExcludeFromLog. Otherwise a placeholder is written in its place.
                    PolicyManagerWindowsService.GetLog().Trace("Form Parameter: {0}: Val:{1}", app.Id ?? string.Empty, !string.IsNullOrWhiteSpace(app.Id) && !app.Id.Contains("Password") && !ExcludeFromLog.Contains(app.Id) ? app.Val : "<hidden pwd value>");
                }
            }
            // ReportTemplates_Container is set on every call, whether or not a rule or settings
            // exist.
            psHost.Runspace.SessionStateProxy.SetVariable("ReportTemplates_Container", DbManager.GetProductInstallationContainer("CSS"));

            if (rule != null)
            {
                psHost.Runspace.SessionStateProxy.SetVariable("IntRuleID", rule.RuleId.ToString());
                if (!string.IsNullOrWhiteSpace(rule.Name))
                {
                    // RuleName holds the result of CleanFileName, while IntRuleName holds the name
                    // unchanged. Neither is set when the name is blank.
                    psHost.Runspace.SessionStateProxy.SetVariable("RuleName",  CleanFileName(rule.Name));
                    psHost.Runspace.SessionStateProxy.SetVariable("IntRuleName", rule.Name ?? string.Empty);
                }

                if (rule is PSQueryPolicyRule)
                {
                    // AdminUnitName comes only from the first label, trimmed. Later labels are
                    // ignored, and a blank first label leaves the variable unassigned.
                    if (rule.Labels != null && rule.Labels.Count > 0 && !string.IsNullOrWhiteSpace(rule.Labels[0]))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable("AdminUnitName", rule.Labels[0].Trim());
                    }
                }

                // RulePreviewColumns is assigned even when it is null. The trace substitutes an
                // empty string for null.
                psHost.Runspace.SessionStateProxy.SetVariable("RulePreviewColumns", rule.PreviewColumns);
                PolicyManagerWindowsService.GetLog().Trace("RulePreviewColumns: {0}", rule.PreviewColumns ?? string.Empty);
            }

            if (rule != null && !string.IsNullOrWhiteSpace(rule.Description))
            {
                psHost.Runspace.SessionStateProxy.SetVariable("RuleDescription", rule.Description);
            }

            // When no settings object is returned, none of the mail, SMTP, export, report or CH
            // variables are assigned here.
            var settings = db.GetSettings(false);
            if (settings != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("InitVariables>> General vairiables");
                // MailSettings_UseSMTP and the two EXO mailbox variables are always set when
                // settings exist, even with null values. The SMTP server, from address, limit and
                // notify values are set only when they are not blank.
                psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_UseSMTP", settings.EmailSettingsType == EmailSettingsTypeEnum.Smtp);
                PolicyManagerWindowsService.GetLog().Trace("MailSettings_UseSMTP: '{0}'", settings.EmailSettingsType == EmailSettingsTypeEnum.Smtp);

                psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_EXOSender", settings.ExoSenderMailbox);
                PolicyManagerWindowsService.GetLog().Trace("MailSettings_EXOSender: '{0}'", settings.ExoSenderMailbox);

                psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_EXODefaultMailbox", settings.ExoDefaultMailbox);
                PolicyManagerWindowsService.GetLog().Trace("MailSettings_EXODefaultMailbox: '{0}'", settings.ExoDefaultMailbox);

                if (!string.IsNullOrWhiteSpace(settings.SmtpServerName))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Server", settings.SmtpServerName);
                }
                PolicyManagerWindowsService.GetLog().Trace("SMTP_Server: {0}", settings.SmtpServerName ?? "");

                // SMTP_Port and SMTP_UseSSL are passed with the types the settings object has, not
                // converted to strings.
                psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Port", settings.SmtpPort);
                PolicyManagerWindowsService.GetLog().Trace("SMTP_Port: {0}", settings.SmtpPort);

                psHost.Runspace.SessionStateProxy.SetVariable("SMTP_UseSSL", settings.SmtpEnableSSL);
                PolicyManagerWindowsService.GetLog().Trace("SMTP_UseSSL: {0}", settings.SmtpEnableSSL);

                if (!string.IsNullOrWhiteSpace(settings.SmtpFrom))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_From", settings.SmtpFrom);
                }

                if (!string.IsNullOrWhiteSpace(settings.SmtpLimit))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Limit", settings.SmtpLimit);
                }

                if (!string.IsNullOrWhiteSpace(settings.SmtpNotify))
                {
                    // The notify target depends on the mail type, but it is set only when
                    // SmtpNotify itself is not blank. Example: with EXO mail, a non-blank
                    // SmtpNotify and ExoDefaultMailbox "box" give SMTP_Notify = "box". With a
                    // blank SmtpNotify, nothing is set.
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Notify", settings.EmailSettingsType == EmailSettingsTypeEnum.Smtp ? settings.SmtpNotify : settings.ExoDefaultMailbox);
                }

                if (!string.IsNullOrWhiteSpace(settings.ContainerForExportFiles))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("Exports_Container", settings.ContainerForExportFiles);
                }

                if (!string.IsNullOrWhiteSpace(settings.ContainerForReportFiles))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("Reports_Container", settings.ContainerForReportFiles);
                }

                // SMTP_Credential exists only when an account name is configured. A null password
                // becomes an empty SecureString, built by appending one character at a time. The
                // password itself is never traced.
                if (!string.IsNullOrWhiteSpace(settings.SmtpAccountName))
                {
                    var password = settings.SmtpPassword ?? "";
                    var secpasswd = new SecureString();
                    foreach (Char pc in password)
                    {
                        secpasswd.AppendChar(pc);
                    }
                    var mycreds = new PSCredential(settings.SmtpAccountName, secpasswd);

                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Credential", mycreds);
                    PolicyManagerWindowsService.GetLog().Trace("SmtpAccountName: {0}", settings.SmtpAccountName);
                }

                //CH Settings
                if (settings.SqlInstanceCH != null)
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("CH_SQLInstance", settings.SqlInstanceCH);
                }
                if (settings.SqlCredentialsCH != null)
                {
                    //Credentials in XML
                    var credsXML = settings.SqlCredentialsCH;
                    // CH credentials are read only when the text starts with this exact UTF-16
                    // declaration plus a Credentials element and ends with "/>". Any other format
                    // is ignored without a log entry, and CH_SQLCredentials is not set.
                    if (credsXML.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials") && credsXML.EndsWith("/>"))
                    {
                        try
                        {
                            // When the stored XML contains this fixed marker string, it is first
                            // passed through DbManager.ConvertXmlPasswordFromPrevVersion, and the
                            // converted XML is parsed instead.
                            if (credsXML.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                            {
                                credsXML = DbManager.ConvertXmlPasswordFromPrevVersion(credsXML, true);
                            }

                            using (var xmlReader = XmlReader.Create(new StringReader(credsXML)))
                            {
                                // Attribute U holds the user name. Attribute P holds the password,
                                // decrypted with DecryptStringAes using the key from
                                // DbManager.GetEk(). Any read or decrypt failure is logged as an
                                // error, and CH_SQLCredentials stays unassigned.
                                xmlReader.ReadToFollowing("Credentials");
                                xmlReader.MoveToAttribute("U");
                                var userName = xmlReader.ReadContentAsString();
                                xmlReader.MoveToAttribute("P");
                                var password = DataProtector.DecryptStringAes(xmlReader.ReadContentAsString(), DbManager.GetEk());
                                var secPass = new SecureString();
                                foreach (var c in password)
                                {
                                    secPass.AppendChar(c);
                                }
                                var creds = new PSCredential(userName, secPass);
                                psHost.Runspace.SessionStateProxy.SetVariable("CH_SQLCredentials", creds);
                            }
                        
                            
                        }
                        catch (Exception ef)
                        {
                            PolicyManagerWindowsService.GetLog().Error(ef, "Failed to get PSCredential");
                        }
                    }
                }
                // CH database and table are set whenever they are non-null, so empty strings are
                // still assigned, unlike the SMTP string values above.
                if (settings.SqlDatabaseCH != null)
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("CH_SQLDatabase", settings.SqlDatabaseCH);
                }
                if (settings.SqlTableCH != null)
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("CH_SQLTable", settings.SqlTableCH);
                }

                PolicyManagerWindowsService.GetLog().Trace("InitVariables<< General vairiables");
            }

            var webSettings = db.GetWebSettings();
            if (webSettings != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("IIS_AddressDefault: {0}", webSettings.IisServerName ?? string.Empty);
                // A null IIS server name is stored as an empty string. DefaultLogonDomain, by
                // contrast, is passed as-is and may be null.
                psHost.Runspace.SessionStateProxy.SetVariable("IIS_AddressDefault", webSettings.IisServerName ?? string.Empty);
                psHost.Runspace.SessionStateProxy.SetVariable("IIS_DefaultLogonDomain", webSettings.DefaultLogonDomain);
                PolicyManagerWindowsService.GetLog().Trace("IIS_DefaultLogonDomain: {0}", webSettings.DefaultLogonDomain ?? string.Empty);

                psHost.Runspace.SessionStateProxy.SetVariable("WebUI_ShowTicket", webSettings.ShowTicket);
                PolicyManagerWindowsService.GetLog().Trace("WebUI_ShowTicket: {0}", webSettings.ShowTicket);

                psHost.Runspace.SessionStateProxy.SetVariable("WebUI_ShowComment", webSettings.ShowComment);
                PolicyManagerWindowsService.GetLog().Trace("WebUI_ShowComment: {0}", webSettings.ShowComment);
            }

            // Extensions with no setting definitions are skipped before their stored values are
            // loaded. So are extensions whose stored values from GetExtSettings are null or empty.
            foreach (var ext in pmExt)
            {
                if (ext.Settings == null || ext.Settings.Count == 0) continue;
                var exts = db.GetExtSettings(ext.Id);
                if (exts == null || exts.Count <= 0) continue;
                foreach (var extSet in exts)
                {
                    // AD_ManagedDomains is handled apart from the other settings. ADManagedDomains
                    // is assigned the current managed domain settings, which may be null;
                    // InjectRoot is called only on a non-null root. Then the
                    // InitLegacyADParameters script runs, with the command list cleared before and
                    // after so only that script runs.
                    if (extSet.Id == "AD_ManagedDomains")
                    {
                        var mdRoot = GetCurrentManagedDomainSettings(db);
                        if (mdRoot != null)
                        {
                            mdRoot.InjectRoot();
                        }
                        psHost.Runspace.SessionStateProxy.SetVariable("ADManagedDomains", mdRoot);
                        psHost.Commands.Clear();
                        psHost.AddScript("InitLegacyADParameters").Invoke();
                        psHost.Commands.Clear();
                        continue;
                    }

                    // Ids listed in LegacyADParameters are never assigned from stored values here.
                    // This holds whether they come before or after AD_ManagedDomains in the list.
                    if (LegacyADParameters.Contains(extSet.Id))
                    {
                        //Ignore
                        continue;
                    }
                    var varName = extSet.Id;

                    //Check if parameter is defined
                    var paramDefinition = ext.Settings.Find(set => string.Compare(set.Id, varName, StringComparison.OrdinalIgnoreCase) == 0);

                    if (paramDefinition == null)
                    {
                        PolicyManagerWindowsService.GetLog().Error("InitVariables>> settings not found name:{0}", varName ?? "");
                        continue;
                    }

                    //SanityCheck
                    varName = varName.Replace(".", "");

                    // val starts as the raw stored string. Each branch below may replace it before
                    // the final SetVariable, or assign the variable itself and continue.
                    object val = extSet.Val;

                    // For PSCredential-typed settings, well-formed credential XML becomes a
                    // PSCredential in val, decoded the same way as the CH credentials above. A
                    // parse or decrypt failure skips the setting entirely. XML in any other format
                    // leaves val as the raw string.
                    if ((extSet.Val != null) && paramDefinition.Syntax != null && paramDefinition.Syntax.Contains("PSCredential"))
                    {
                        //Credentials in XML
                        var credsXML = extSet.Val;
                        if (credsXML.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials") && credsXML.EndsWith("/>"))
                        {
                            try
                            {
                                using (var xmlReader = XmlReader.Create(new StringReader(credsXML)))
                                {
                                    xmlReader.ReadToFollowing("Credentials");
                                    xmlReader.MoveToAttribute("U");
                                    var userName = xmlReader.ReadContentAsString();
                                    xmlReader.MoveToAttribute("P");
                                    var password = DataProtector.DecryptStringAes(xmlReader.ReadContentAsString(), DbManager.GetEk());
                                    var secPass = new SecureString();
                                    foreach (var c in password)
                                    {
                                        secPass.AppendChar(c);
                                    }
                                    val = new PSCredential(userName, secPass);
                                }
                            }
                            catch (Exception ef)
                            {
                                PolicyManagerWindowsService.GetLog().Error(ef, "Failed to get PSCredential");
                                continue;
                            }
                        }

                        // A blank credential value produces no variable at all.
                        if (string.IsNullOrWhiteSpace(extSet.Val))
                        {
                            continue;
                        }

                    }

                    if (extSet.Val != null)
                    {
                        // Values that contain a ConfitionObjectHolder element are reduced to the
                        // text of their first PsSetValue element, after line breaks are stripped.
                        // That text is used unquoted as the -Value of a Set-Variable script, so
                        // PowerShell evaluates it.
                        if ((extSet.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || extSet.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                        {
                            try
                            {
                                using (var xmlReader = XmlReader.Create(new StringReader(extSet.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                                {
                                    xmlReader.ReadToFollowing("PsSetValue");
                                    xmlReader.MoveToElement();
                                    val = xmlReader.ReadElementContentAsString();
                                    try
                                    {
                                        psHost.Commands.Clear();
                                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                        psHost.AddScript(string.Format("Set-Variable -Name \"{0}\" -Value {1}", varName, (string)val));
                                        psHost.Invoke();
                                        psHost.Commands.Clear();
                                        // On success, the loop moves to the next setting so the
                                        // final SetVariable does not overwrite the result. If
                                        // Invoke throws, val still holds the PsSetValue text, and
                                        // that text can be assigned as a plain string further
                                        // down.
                                        continue;
                                    }
                                    catch (Exception el)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace(el, "InitVariables");
                                    }
                                }
                            }
                            catch (Exception ef)
                            {
                                PolicyManagerWindowsService.GetLog().Error(ef, "Faild to get ConfitionObjectHolder");
                            }
                        }
                    }

                    if (extSet.Val != null)
                    {
                        // A GenerationExpresionRule is parsed from the value with its line breaks
                        // removed. Its expression is generated for JavaScript when the Tag
                        // contains "Javascript", and for PowerShell otherwise.
                        if ((extSet.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || extSet.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                        {
                            try
                            {
                                var g = GenerationExpresionRule.FromXml(extSet.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                val = g.GetGenerationExpression(g.Tag.Contains("Javascript") ? GeneretionExpressionOutputType.JavaScript : GeneretionExpressionOutputType.Powershell);
                                try
                                {
                                    // JavaScript output is stored as a plain string, since
                                    // PowerShell cannot evaluate it. PowerShell output is
                                    // evaluated through Set-Variable, the same way as the
                                    // condition holder above.
                                    if (g.Tag.Contains("Javascript"))
                                    {
                                        psHost.Runspace.SessionStateProxy.SetVariable(varName, (string)val);
                                    }
                                    else
                                    {
                                        psHost.Commands.Clear();
                                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                        psHost.AddScript(string.Format("Set-Variable -Name \"{0}\" -Value {1}", varName, (string)val));
                                        psHost.Invoke();
                                        psHost.Commands.Clear();
                                    }
                                    continue;
                                }
                                catch (Exception el)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(el, "InitVariables");
                                }
                            }
                            catch (Exception ef)
                            {
                                // A failure to parse the rule or to generate the expression logs
                                // an error and falls through, so val may still be the raw XML
                                // text.
                                PolicyManagerWindowsService.GetLog().Error(ef, "Faild to get GenerationExpresionRule");
                            }
                        }
                    }

                    if (paramDefinition.Syntax != null && paramDefinition.Syntax.Contains("SwitchParameter"))
                    {
                        // Switch settings become a bool, and only a case-insensitive "true" gives
                        // true. Null or any other text, such as "yes" or "1", gives false. This
                        // replaces any value set by an earlier branch.
                        val = extSet.Val != null && (string.Compare(extSet.Val, "true", StringComparison.OrdinalIgnoreCase) == 0);
                    }

                    if (paramDefinition.Syntax != null && paramDefinition.Syntax.Contains("System.String") && !string.IsNullOrWhiteSpace(extSet.Val))
                    {
                        //Array Values
                        var tmpVal = extSet.Val.Trim();
                        // String values wrapped in braces or parentheses are handed to PowerShell
                        // unquoted. For example, ("a","b") assigns a two-element array instead of
                        // the literal text. If Invoke throws, the value falls through to the
                        // checks below.
                        if ((tmpVal.StartsWith("{") && tmpVal.EndsWith("}")) || (tmpVal.StartsWith("(") && tmpVal.EndsWith(")")))
                        {
                            try
                            {
                                psHost.Commands.Clear();
                                if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                psHost.AddScript(string.Format("Set-Variable -Name \"{0}\" -Value {1}", varName, tmpVal));
                                psHost.Invoke();
                                psHost.Commands.Clear();
                                continue;
                            }
                            catch (Exception el)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(el, "InitVariables");
                            }

                        }

                        //Check for string with powershell command
                        if (tmpVal.IndexOf("$(") != -1 && tmpVal.IndexOf(")") != -1)
                        {
                            try
                            {
                                var xVar = varName + "_Tmp";
                                psHost.Runspace.SessionStateProxy.SetVariable(xVar, tmpVal);
                                psHost.AddScript(string.Format("Set-Variable -Name \"{0}\" -Value ($ExecutionContext.InvokeCommand.ExpandString(${1}))", varName, xVar));
                                psHost.Invoke();
                                psHost.Commands.Clear();
                                continue;
                            }
                            catch (Exception el)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(el, "InitVariables");
                            }

                        }

                    }

                    // Credential-typed values are left out of the trace. All other values are
                    // logged with their runtime type.
                    if (paramDefinition.Syntax == null || !paramDefinition.Syntax.Contains("PSCredential"))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("InitVariables>> SetVariable name:{0}, vals:{1}, typ:{2}", varName ?? "", val ?? "", val != null ? val.GetType().ToString() : "");
                    }

                    // This final assignment stores whatever val holds at this point: the raw
                    // string, a PSCredential, a bool, or text left over from a failed evaluation
                    // branch.
                    psHost.Runspace.SessionStateProxy.SetVariable(varName, val);
                }
            }
        }
        #endregion
    }
}
