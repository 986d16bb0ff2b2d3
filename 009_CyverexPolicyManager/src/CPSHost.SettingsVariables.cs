/*
 * Loads values into a PowerShell runspace for scripts to read. The first InitVariables sets mail,
 * SMTP and web settings, then walks each extension's stored values. It matches each value to its
 * declared setting to learn the syntax, and turns the raw string into a credential, a bool, a
 * PowerShell-evaluated expression or a plain string before setting it. Some values go through a
 * Set-Variable script instead of SetVariable, so PowerShell evaluates their text. The second
 * InitVariables adds per-run form parameters and rule metadata, and ClearParamsVariables sets
 * those form parameter names back to null.
 */
namespace Cyverex.PolicyManager
{
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManager.Common.Domains;
    using Cyverex.PolicyManager.Common.GenerationExpresion;
    using Cyverex.PolicyManager.Common.Misc;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Security;
    using System.Xml;

    partial class CPSHost : PSHost
    {
        /// <summary>
        /// Variables set here stay in the runspace, so a value skipped on this call keeps whatever
        /// an earlier run left under the same name. Each extension value is handled in a fixed
        /// order: first the managed-domains special case, then the lookup of its declaration, then
        /// the credential, condition-holder, generation-rule, switch and script-string handling. A
        /// handler that sets the variable itself uses continue, which skips the final SetVariable.
        /// </summary>
        public static void InitVariables(System.Management.Automation.PowerShell psHost, IEnumerable<PmExtension> pmExt, DbManager db)
        {
            PolicyManagerWindowsService.GetLog().Trace(nameof(InitVariables) + ">>");

            // This is set before the settings lookup, so it exists even when the database returns
            // no general settings.
            psHost.Runspace.SessionStateProxy.SetVariable("ReportTemplates_Container", DbManager.GetProductInstallationContainer("CSS"));

            {
                // When this is null, none of the mail or SMTP variables below are set.
                var settings = db.GetSettings(false);
                if (settings != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace(nameof(InitVariables) + ">> General vairiables");
                    psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_UseSMTP", settings.EmailSettingsType == EmailSettingsTypeEnum.SMTP_EMAIL_BACKEND);
                    PolicyManagerWindowsService.GetLog().Trace($"MailSettings_UseSMTP: '{(settings.EmailSettingsType == EmailSettingsTypeEnum.SMTP_EMAIL_BACKEND)}'");
                    psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_EXOSender", settings.ExoSenderMailbox);
                    PolicyManagerWindowsService.GetLog().Trace($"MailSettings_EXOSender: '{settings.ExoSenderMailbox}'");
                    psHost.Runspace.SessionStateProxy.SetVariable("MailSettings_EXODefaultMailbox", settings.ExoDefaultMailbox);
                    PolicyManagerWindowsService.GetLog().Trace($"MailSettings_EXODefaultMailbox: '{settings.ExoDefaultMailbox}'");
                    // Optional strings are set only when they are not blank, so a blank setting
                    // never overwrites an existing value with an empty one. Port and SSL are
                    // always set.
                    if (!string.IsNullOrWhiteSpace(settings.SmtpServerName))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Server", settings.SmtpServerName);
                    }
                    PolicyManagerWindowsService.GetLog().Trace($"SMTP_Server: {(settings.SmtpServerName ?? "")}");
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Port", settings.SmtpPort);
                    PolicyManagerWindowsService.GetLog().Trace($"SMTP_Port: {settings.SmtpPort}");
                    psHost.Runspace.SessionStateProxy.SetVariable("SMTP_UseSSL", settings.SmtpEnableSSL);
                    PolicyManagerWindowsService.GetLog().Trace($"SMTP_UseSSL: {settings.SmtpEnableSSL}");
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
                        // SMTP_Notify is set only when SmtpNotify has text, but its value follows
                        // the backend. With the SMTP backend it is SmtpNotify; with any other
                        // backend it is ExoDefaultMailbox, even though SmtpNotify was the field
                        // tested.
                        psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Notify",
                            settings.EmailSettingsType == EmailSettingsTypeEnum.SMTP_EMAIL_BACKEND
                                ? settings.SmtpNotify
                                : settings.ExoDefaultMailbox);
                    }
                    if (!string.IsNullOrWhiteSpace(settings.ContainerForExportFiles))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable("Exports_Container", settings.ContainerForExportFiles);
                    }
                    if (!string.IsNullOrWhiteSpace(settings.ContainerForReportFiles))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable("Reports_Container", settings.ContainerForReportFiles);
                    }
                    // A credential is built only when an account name exists. A null password
                    // becomes an empty SecureString, and only the account name is written to the
                    // log.
                    if (!string.IsNullOrWhiteSpace(settings.SmtpAccountName))
                    {
                        var password = settings.SmtpPassword ?? "";
                        SecureString pass = new SecureString();
                        foreach (char c in password)
                            pass.AppendChar(c);

                        System.Management.Automation.PSCredential cred =
                            new System.Management.Automation.PSCredential(settings.SmtpAccountName, pass);
                        psHost.Runspace.SessionStateProxy.SetVariable("SMTP_Credential", cred);
                        PolicyManagerWindowsService.GetLog().Trace($"SmtpAccountName: {settings.SmtpAccountName}");
                    }

                    PolicyManagerWindowsService.GetLog().Trace(nameof(InitVariables) + "<< General vairiables");
                }
            }

            {
                // This sits in its own block so it can reuse the name settings. A null server name
                // becomes an empty string, while DefaultLogonDomain is passed through as is and
                // may be null.
                var settings = db.GetWebSettings();

                if (settings != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace($"IIS_AddressDefault: {settings.IisServerName ?? string.Empty}");
                    psHost.Runspace.SessionStateProxy.SetVariable("IIS_AddressDefault", settings.IisServerName ?? string.Empty);
                    psHost.Runspace.SessionStateProxy.SetVariable("IIS_DefaultLogonDomain", settings.DefaultLogonDomain);
                    PolicyManagerWindowsService.GetLog().Trace($"IIS_DefaultLogonDomain: {settings.DefaultLogonDomain ?? string.Empty}");
                }
            }

            // Extensions that declare no settings, or have no stored values, are skipped entirely.
            foreach (var cpspMan in pmExt)
            {
                if (cpspMan.Settings == null || cpspMan.Settings.Count == 0)
                {
                    continue;
                }

                var vals = db.GetExtSettings(cpspMan.Id);
                if (vals == null || vals.Count <= 0)
                {
                    continue;
                }

                foreach (var val in vals)
                {


                    // The stored id AD_ManagedDomains is set under the different name
                    // ADManagedDomains, using the current managed-domain settings with InjectRoot
                    // applied when they are not null. The InitLegacyADParameters script runs right
                    // after that, so it sees the new value. Commands are cleared before and after
                    // the script so that no queued command runs with it or stays behind. The rest
                    // of the loop is then skipped.
                    if (val.Id == "AD_ManagedDomains")
                    {

                        var settings = GetCurrentManagedDomainSettings(db);
                        settings?.InjectRoot();
                        psHost.Runspace.SessionStateProxy.SetVariable("ADManagedDomains", settings);

                        //logic for legacy parameters
                        psHost.Commands.Clear();
                        psHost.AddScript("InitLegacyADParameters").Invoke();
                        psHost.Commands.Clear();
                        continue;
                    }

                    // Ids listed in LegacyADParameters are never set from their stored values
                    // here.
                    if (LegacyADParameters.Contains(val.Id))
                    {
                        continue;
                    }

                    // The declared setting is found by its id with a case-insensitive comparison.
                    // Its Syntax decides how the stored string is converted below.
                    var varName = val.Id;
                    var set =
                        cpspMan.Settings.Find(
                            delegate (PoShSetting @set)
                            {
                                return string.Compare(@set.Id, varName, StringComparison.OrdinalIgnoreCase) == 0;
                            });

                    if (set == null)
                    {
                        // A stored AD_RestrictDomains with no declaration gets a built-in String
                        // setting, so it still flows through the string handling. Any other
                        // undeclared id is logged and skipped.
                        if (val.Id == "AD_RestrictDomains")
                        {
                            set = new PoShSetting()
                            {
                                Syntax = "System.String",
                                Id = "AD_RestrictDomains",
                                Name = "Override Active Directory domains",
                                Mandatory = false,
                                IsAnonymized = false
                            };
                        }
                        else
                        {
                            PolicyManagerWindowsService.GetLog().Error(nameof(InitVariables) + ">> settings not found name:{0}", varName ?? "");
                            continue;
                        }
                    }


                    // Dots are removed only after the lookup, so the lookup still uses the stored
                    // id. For example, "AD.Domain" becomes the variable ADDomain.
                    varName = varName.Replace(".", "");

                    // valObj starts as the raw string. The branches below may replace it, and the
                    // final SetVariable uses whatever value it ends up with.
                    object valObj = val.Val;
                    // For PSCredential settings in the serialized Credentials XML form, the U
                    // attribute supplies the user name. The P attribute is decrypted with
                    // DecryptStringAes using the key from GetEk and wrapped in a PSCredential. If
                    // parsing or decryption throws, the error is logged and the variable is
                    // skipped.
                    if (val.Val != null && set.Syntax != null && set.Syntax.Contains("PSCredential"))
                    {
                        if (val.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && val.Val.EndsWith("/>"))
                        {
                            // PS Credentials
                            try
                            {
                                //we need to extract the password from the xml we sent
                                using (var reader = XmlReader.Create(new StringReader(val.Val)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var user = reader.ReadContentAsString();

                                    reader.MoveToAttribute("P");
                                    var pwd = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());

                                    SecureString pass = new SecureString();
                                    foreach (char c in pwd)
                                        pass.AppendChar(c);


                                    valObj = new System.Management.Automation.PSCredential(user, pass);
                                }
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Error(e, "Failed to get PSCredential");
                                continue;
                            }
                        }
                        else
                        {
                            // A blank credential value is skipped. Any other non-XML value keeps
                            // its raw string and is set as is further down.
                            if (string.IsNullOrWhiteSpace(val.Val))
                            {
                                continue;
                            }

                            //if there's no XML, we should've got an $objCred string
                            //leave the else.. no need to do anything
                        }
                    }


                    // The tag is matched either as an opening tag followed by a space or as an
                    // empty self-closing tag. Carriage returns and newlines are removed before
                    // parsing.
                    if (val.Val != null && (val.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 ||
                        val.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1 ))
                    {
                        try
                        {
                            using (var reader = XmlReader.Create(new StringReader(val.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                // Only the text of the first PsSetValue element is used, and it is
                                // pasted unquoted as the -Value of Set-Variable so PowerShell
                                // evaluates it as an expression.
                                reader.ReadToFollowing("PsSetValue");
                                reader.MoveToElement();
                                valObj = reader.ReadElementContentAsString();

                                try
                                {

                                    psHost.Commands.Clear();
                                    // The error stream is cleared so that errors from earlier
                                    // invocations are not mixed with this one. Errors written to
                                    // the stream do not reach the catch, and the loop still
                                    // continues. Only a thrown exception falls through to the
                                    // checks below, with valObj holding the PsSetValue text.
                                    psHost.Streams.Error?.Clear();
                                    psHost.AddScript($"Set-Variable -Name \"{varName}\" -Value {(string)valObj}");
                                    psHost.Invoke();
                                    psHost.Commands.Clear();
                                    continue;
                                }
                                catch (Exception e)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(e, "InitVariables");
                                }
                                
                            }
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Error(e, "Faild to get ConfitionObjectHolder");
                        }
                    }

                    // The output type is chosen by a case-sensitive check for "Javascript" in the
                    // rule's Tag. JavaScript output is set verbatim as a string. PowerShell output
                    // is evaluated through Set-Variable, the same way as the condition holder.
                    if (val.Val != null && (val.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                        val.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            var generator =
                                GenerationExpresionRule.FromXml(val.Val.Trim().Replace("\r", "").Replace("\n", ""));

                            valObj =
                                generator.GetGenerationExpression(generator.Tag.Contains("Javascript")
                                                                        ? GeneretionExpressionOutputType.JavaScript
                                                                        : GeneretionExpressionOutputType.Powershell);

                            try
                            {
                                if (generator.Tag.Contains("Javascript"))
                                {
                                    psHost.Runspace.SessionStateProxy.SetVariable(varName, (string) valObj);
                                }
                                else
                                {
                                    psHost.Commands.Clear();
                                    psHost.Streams.Error?.Clear();
                                    psHost.AddScript($"Set-Variable -Name \"{varName}\" -Value {(string)valObj}");
                                    psHost.Invoke();
                                    psHost.Commands.Clear();
                                }
                                continue;
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e, "InitVariables");
                            }
                        }
                        catch (Exception e)
                        {
                            // When parsing or generation throws, valObj keeps its previous value,
                            // and the later checks and the final SetVariable still run.
                            PolicyManagerWindowsService.GetLog().Error(e, "Faild to get GenerationExpresionRule");
                        }
                    }

                    // Only "true" in any letter case becomes true. Null, "false", "yes" and "1"
                    // all become false.
                    if (set.Syntax != null && set.Syntax.Contains("SwitchParameter"))
                    {
                        var boolval = (val.Val == null)
                                          ? false
                                          : string.Compare(val.Val, "true", StringComparison.OrdinalIgnoreCase) == 0
                                                ? true
                                                : false;

                        valObj = boolval;
                    }

                    // A String value wrapped in braces or parentheses after trimming is evaluated
                    // by PowerShell. For example, "{ Get-Date }" becomes a script block and
                    // "(1+2)" becomes 3. Other strings fall through unchanged and untrimmed.
                    if (set.Syntax != null && set.Syntax.Contains("System.String") &&
                        !string.IsNullOrWhiteSpace(val.Val))
                    {
                        var str = val.Val.Trim();
                        if ((str.StartsWith("{") && str.EndsWith("}")) ||
                            (str.StartsWith("(") && str.EndsWith(")")))
                        {
                            try
                            {
                                
                                psHost.Commands.Clear();
                                psHost.Streams.Error?.Clear();
                                psHost.AddScript($"Set-Variable -Name \"{varName}\" -Value {str}");
                                psHost.Invoke();
                                psHost.Commands.Clear();
                                continue;
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e, "InitVariables");
                            }
                        }
                    }


                    // Credential values are kept out of the log so a decrypted password is never
                    // written there.
                    if (set.Syntax == null || !set.Syntax.Contains("PSCredential"))
                    {
                        PolicyManagerWindowsService.GetLog().Trace(nameof(InitVariables) + ">> SetVariable name:{0}, vals:{1}, typ:{2}",
                            varName ?? "", valObj ?? "",
                            valObj != null ? valObj.GetType().ToString() : "");
                    }

                    // For credential settings, this stores either the PSCredential built above or
                    // the raw non-XML string.
                    psHost.Runspace.SessionStateProxy.SetVariable(varName, valObj);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace(nameof(InitVariables) + "<<");
        }

        /// <summary>
        /// Adds per-run form parameters and rule details. The loop reads the list returned by
        /// ObjectCopier.Clone rather than the caller's list. A null or empty list skips straight to
        /// the rule variables.
        /// </summary>
        public static void InitVariables(
          System.Management.Automation.PowerShell psHost,
          DbManager db,
          PSQueryPolicyRule rule,
          List<ExtSetVal> additionalParameterss)
        {
            PolicyManagerWindowsService.GetLog().Trace(string.Format(nameof(InitVariables) + ">> RuleId:{0}", rule?.RuleId));
            List<ExtSetVal> additionalParameters = null;
            if (additionalParameterss != null)
                additionalParameters = ObjectCopier.Clone<List<ExtSetVal>>(additionalParameterss);
            if (additionalParameters != null && additionalParameters.Count > 0)
            {
                foreach (ExtSetVal addParam in additionalParameters)
                {
                    // This Id holds a semicolon-separated list. Each part goes through
                    // GetProtectedData, and a blank result is logged and dropped. If any exception
                    // occurs, the whole variable is left unset, the exception is only traced, and
                    // continue keeps the raw string from being set by the generic branch below.
                    if (!string.IsNullOrWhiteSpace(addParam.Id) && addParam.Id == "CyverexSelectedObjectsIds" && !string.IsNullOrWhiteSpace(addParam.Val))
                    {
                        try
                        {
                            PolicyManagerWindowsService.GetLog().Trace("{0}>>", (object)"CyverexSelectedObjectsIds");

                            var objPSOList = new System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject>();

                            foreach (string objectId in addParam.Val.Split(';'))
                            {
                                string roid = DataProtector.GetProtectedData(objectId);


                                if (string.IsNullOrWhiteSpace(roid))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace($"INVALID ID >> {objectId}");
                                    continue;
                                }

                                // Every object always gets all seven note properties, with empty
                                // strings as defaults, so scripts can read any of them without
                                // checking for a missing property.
                                var psObject = new System.Management.Automation.PSObject();

                                string ObjectId = roid,
                                    ObjectDN = string.Empty,
                                    ObjectViewId = string.Empty,
                                    ObjectActionId = string.Empty,
                                    ObjectGCViewId = string.Empty,
                                    ObjectTag = string.Empty,
                                    GuardianId = string.Empty;


                                // The "[>|<]" separator splits the string into fields. For
                                // "A[>|<]B" the result is ObjectId A and ObjectDN B, with the rest
                                // empty. The view, action, GC view and tag fields are filled only
                                // with at least six fields, and GuardianId only with seven.
                                // Without the separator, the whole string becomes ObjectId.
                                if (ObjectId.Contains("[>|<]"))
                                {
                                    var splits = roid.Replace("[>|<]", "\n").Split('\n');

                                    ObjectId = splits[0];
                                    ObjectDN = splits[1];
                                    if (splits.Count() >= 6)
                                    {
                                        ObjectViewId = splits[2];
                                        ObjectActionId = splits[3];
                                        ObjectGCViewId = splits[4];
                                        ObjectTag = splits[5];
                                    }

                                    if (splits.Length >= 7)
                                    {
                                        GuardianId = splits[6];
                                    }
                                }

                                psObject.Properties.Add(new PSNoteProperty("ObjectId", ObjectId));
                                psObject.Properties.Add(new PSNoteProperty("ObjectDN", ObjectDN));
                                psObject.Properties.Add(new PSNoteProperty("ObjectViewId", ObjectViewId));
                                psObject.Properties.Add(new PSNoteProperty("ObjectActionId", ObjectActionId));
                                psObject.Properties.Add(new PSNoteProperty("ObjectGCViewId", ObjectGCViewId));
                                psObject.Properties.Add(new PSNoteProperty("ObjectTag", ObjectTag));
                                psObject.Properties.Add(new PSNoteProperty("GuardianId", GuardianId));

                                if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(
                                        $"ID:{ObjectId}>>DN:{ObjectDN} ViewID:{ObjectViewId} ActionID:{ObjectActionId} GCViewID:{ObjectGCViewId} Tag:{ObjectTag} GuardianId:{GuardianId}");
                                }

                                objPSOList.Add(psObject);
                            }

                            psHost.Runspace.SessionStateProxy.SetVariable("CyverexSelectedObjectsIds", objPSOList);

                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, nameof(InitVariables) + ">");
                        }

                        continue;
                    }

                    // Other parameters are set as their raw strings. The log hides the value when
                    // the Id contains "Password" (a case-sensitive check) or appears in
                    // ExcludeFromLog.
                    if (!string.IsNullOrWhiteSpace(addParam.Id))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable(addParam.Id, addParam.Val);
                        PolicyManagerWindowsService.GetLog().Trace("Form Parameter: {0}: Val:{1}",
                             (addParam.Id ?? string.Empty),
                                        (!string.IsNullOrWhiteSpace(addParam.Id) &&
                                                         !addParam.Id.Contains("Password") && !ExcludeFromLog.Contains(addParam.Id)
                                             ? addParam.Val
                                             : "<hidden pwd value>"));
                    }
                }
            }

            // Rule variables are set after the form parameters, so they overwrite any form
            // parameter with the same name. RuleName is passed through CleanFileName while
            // IntRuleName keeps the raw name, and both are set only when the name is not blank.
            // IntRuleID is set whenever a rule is given.
            if (rule != null)
            {
                if (!string.IsNullOrWhiteSpace(rule.Name))
                {
                    psHost.Runspace.SessionStateProxy.SetVariable("RuleName", CleanFileName(rule.Name));
                    psHost.Runspace.SessionStateProxy.SetVariable("IntRuleName", rule.Name ?? string.Empty);
                }
                psHost.Runspace.SessionStateProxy.SetVariable("IntRuleID", rule.RuleId.ToString());
            }
            // Only the first label is used, trimmed, and only when it is not blank.
            if (rule != null && rule.Labels != null && rule.Labels.Count > 0 && !string.IsNullOrWhiteSpace(rule.Labels[0]))
                psHost.Runspace.SessionStateProxy.SetVariable("AdminUnitName", rule.Labels[0].Trim());
            if (rule != null && !string.IsNullOrWhiteSpace(rule.Description))
                psHost.Runspace.SessionStateProxy.SetVariable("RuleDescription", rule.Description);
            PolicyManagerWindowsService.GetLog().Trace(string.Format(nameof(InitVariables) + "<< RuleId:{0}", rule?.RuleId));
        }

        /// <summary>
        /// Sets each non-blank form parameter name to a null value, including the selected-objects
        /// list. The rule variables set by the second InitVariables are not reset here.
        /// </summary>
        public static void ClearParamsVariables(
          System.Management.Automation.PowerShell psHost,
          IEnumerable<PmExtension> pmExt,
          DbManager db,
          PSQueryPolicyRule rule,
          List<ExtSetVal> additionalParameters)
        {
            if (additionalParameters != null && additionalParameters.Count > 0)
            {
                foreach (ExtSetVal addParam in additionalParameters)
                {
                    if (!string.IsNullOrWhiteSpace(addParam.Id))
                    {
                        psHost.Runspace.SessionStateProxy.SetVariable(addParam.Id, null);
                    }
                }
            }
        }

        /// <summary>
        /// Decides from the text's shape whether a string looks like PowerShell to evaluate. It
        /// returns true when the text contains "$" or starts with "{". It also returns true when
        /// the text starts with "(" and contains none of the listed comparison or query operators,
        /// or when pickerScript is true. However, text containing all of "{{", "}}" and "~@~"
        /// always gives false.
        /// </summary>
        private static bool IsEvaluationRequired(string inStr, bool pickerScript)
        {
            if (inStr == null)
                return false;


            string trimmed = inStr.Trim();

            // The prefix checks use the trimmed text, while the operator checks scan the untrimmed
            // input. Word operators must have spaces on both sides and are matched ignoring case.
            // For example, "$env:TEMP" gives true, "(Get-Date)" gives true, and "(a = b)" gives
            // false because it contains "=".
            if (
                (trimmed.Contains("$") || (trimmed.StartsWith("(")
                 && inStr.IndexOf("=", StringComparison.Ordinal) == -1
                 && inStr.IndexOf("!(", StringComparison.Ordinal) == -1
                 && inStr.IndexOf("&(", StringComparison.Ordinal) == -1
                 && inStr.IndexOf(">=", StringComparison.Ordinal) == -1
                 && inStr.IndexOf(" > ", StringComparison.Ordinal) == -1
                 && inStr.IndexOf("<=", StringComparison.Ordinal) == -1
                 && inStr.IndexOf(" < ", StringComparison.Ordinal) == -1
                 && inStr.IndexOf("<>", StringComparison.Ordinal) == -1
                 && inStr.IndexOf(" LIKE ", StringComparison.CurrentCultureIgnoreCase) == -1
                 && inStr.IndexOf(" NOT ", StringComparison.CurrentCultureIgnoreCase) == -1
                 && inStr.IndexOf(" IN ", StringComparison.CurrentCultureIgnoreCase) == -1
                 && inStr.IndexOf(" BETWEEN ", StringComparison.CurrentCultureIgnoreCase) == -1
                 && inStr.IndexOf(" NOT ", StringComparison.CurrentCultureIgnoreCase) == -1)
                    || trimmed.StartsWith("{"))
                || pickerScript
            )
            {
                //OK we might have a rule parameter here
                if (!inStr.Contains("{{") || !inStr.Contains("}}") || !inStr.Contains("~@~"))
                    return true;
                //behavior handled... ignore
            }
            // This is also reached when the text matched but contains all three marker strings.
            return false;
        }
    }
}
