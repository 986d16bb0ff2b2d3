/*
 * Turns the values stored on a rule into PowerShell session variables for the form or forms that
 * the rule names. InitFormVariables first resolves the rule's comma-separated form ids to form
 * definitions held by the extensions. It then walks the rule's action, query and output value
 * lists in that order, and a flag in varInitType gates each list. Each value is matched to a
 * setting with the same id and reshaped as needed (credential XML, holder XML, generated
 * expressions, switch flags). It is then either set directly on the runspace's session state or
 * passed through a generated Set-Variable script so that PowerShell evaluates it. All groups share
 * one PowerShell instance, whose command list and error stream are cleared around each script run
 * and again at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Ionic.Zip;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        #region members

        #region PSHost members

        /// <summary>
        /// Writes the rule's values into psHost's runspace as variables. It returns early, setting
        /// nothing, when rule or its FormId is null or blank, or when no form id matches a form
        /// definition. initOnlyActionScopeVars limits the work to a few scope-related names, and
        /// ignoreMandatory suppresses the throw for blank mandatory values.
        /// throwOnScriptInitializatrionParams turns a failed evaluation of FormInitializationScript
        /// into an exception. allCmd and pmExt go to GetCommandScript when a value is evaluated. A
        /// variable set by one group can be overwritten by a later group that uses the same name.
        /// </summary>
        public static void InitFormVariables(System.Management.Automation.PowerShell psHost, List<PmExtension> pmExt, IRuleWithVars rule, List<CommandInfo> allCmd, VariableInitType varInitType, bool initOnlyActionScopeVars = false, bool ignoreMandatory = false, bool throwOnScriptInitializatrionParams = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("InitFormVariables>>");
            if (rule == null || string.IsNullOrWhiteSpace(rule.FormId))
                return;

            // The HashSet drops repeated ids, so "F1,F2,F1" looks up F1 and F2 once each. Only the
            // whole string is trimmed, so each piece keeps any spaces around its comma, and that
            // space is part of the text compared against FormId.
            HashSet<string> formIds = new HashSet<string>(rule.FormId.Trim().Split(','));
            List<FormDefinition> fds = new List<FormDefinition>();
            foreach (var fId in formIds)
            {
                // fd is reset for each id, so the match from the previous id is not added a second
                // time.
                FormDefinition fd = null;
                if (!string.IsNullOrWhiteSpace(fId))
                {
                    // Extensions are tried in list order, and the first one whose definitions hold
                    // the id wins; ids are compared ordinally and case-sensitively. An id that
                    // matches no extension is skipped without a log entry.
                    foreach (var extension in pmExt)
                    {
                        if (extension.FormDefinitions != null)
                        {
                            fd = extension.FormDefinitions.Find(p => string.CompareOrdinal(p.FormId, fId) == 0);
                        }
                        if (fd != null)
                        {
                            fds.Add(fd);
                            break;
                        }
                    }
                }
            }
            // The error is logged only when none of the ids matched. If only some ids match,
            // processing carries on with the forms that were found.
            if (!fds.Any())
            {
                PolicyManagerWindowsService.GetLog().Error("InitFormVariables>> form definition was not found:{0}", rule.FormId ?? "");
                return;
            }
            // Action values are processed only when the Action flag is set in varInitType and the
            // list holds at least one entry.
            if (varInitType.HasFlag(VariableInitType.Action) && rule.ActionVarVals != null && rule.ActionVarVals.Count > 0)
            {
                foreach (var v in rule.ActionVarVals)
                {
                    String varName = v.Id;
                    // With initOnlyActionScopeVars set, only names that contain FormActionScope or
                    // equal FormScope, FormAdminUnitId or FormCMDFilterAdditional go through.
                    // Every other action value is left unset.
                    if (initOnlyActionScopeVars &&
                        !varName.Contains("FormActionScope") &&
                        Comparer<string>.Default.Compare(varName, "FormScope") != 0 &&
                        Comparer<string>.Default.Compare(varName, "FormAdminUnitId") != 0 && Comparer<string>.Default.Compare(varName, "FormCMDFilterAdditional") != 0)
                        continue;
                    PoShSetting set = null;
                    // The setting comes from the first form in fds that has an action variable
                    // with this id, compared case-insensitively. A later form with the same id is
                    // not consulted.
                    foreach (var fd in fds)
                    {
                        set = fd.ActionVariables.Find(p => String.Compare(p.Id, varName, StringComparison.OrdinalIgnoreCase) == 0);
                        if (set != null)
                            break;
                    }
                    // A value with no matching setting is logged and skipped, so no variable is
                    // created for it.
                    if (set == null)
                    {
                        PolicyManagerWindowsService.GetLog().Error("InitFormVariables>> settings not found name:{0}", varName ?? "");
                        continue;
                    }
                    // The setting lookup uses the id as stored, but the PowerShell variable name
                    // drops every dot, so "Form.Scope" becomes FormScope.
                    varName = varName.Replace(".", "");
                    object vals = v.Val;
                    // For these two names, a plain list is normalised. Pieces split on _splitChar
                    // are trimmed, empty pieces are dropped, and the rest are joined with commas,
                    // so pieces " a ", "" and "b" give "a,b". A value starting with $ or * is kept
                    // exactly as written.
                    if (varName == "FormSelectProperties" || varName == "FormSort")
                    {
                        if (!string.IsNullOrWhiteSpace((vals as string) ?? "") && !((string)vals).Trim().StartsWith("$") && !((string)vals).Trim().StartsWith("*"))
                        {
                            var arrs = ((string)vals).Split(_splitChar).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                            if (arrs.Count > 0)
                            {
                                vals = String.Join(",", arrs);
                            }
                            else { vals = ((string)vals).Trim(); }

                        }
                    }
                    // A blank or whitespace-only mandatory value throws, naming the setting by
                    // Name or else by Id. The exceptions are switch settings, which are set to
                    // false further on, and calls made with ignoreMandatory set.
                    if (set.Mandatory)
                    {
                        if (string.IsNullOrWhiteSpace((string)vals))
                        {
                            if (set.Syntax == null || !(set.Syntax.Contains("SwitchParameter")))
                            {
                                if (!ignoreMandatory)
                                {
                                    throw new Exception(string.Format(Resource.Error_Requiredparameterisnotspecified, set.Name ?? set.Id));
                                }
                            }
                        }
                    }

                    // Return Credentials for PSCredential parameters
                    if (v.Val != null && set.Syntax != null && set.Syntax.Contains("PSCredential"))
                    {
                        // Only text with exactly this XML prefix and ending in "/>" is read as a
                        // stored credential. The U attribute gives the user name, and the P
                        // attribute is decrypted by DataProtector.DecryptStringAes with the value
                        // from DbManager.GetEk(). A blank value for a credential setting skips the
                        // variable entirely; any other text carries on as a plain value.
                        if (v.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && v.Val.EndsWith("/>"))
                        {
                            try
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(v.Val)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var user = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    var pw = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                    // The decrypted text is copied one character at a time into a
                                    // SecureString, the form the PSCredential constructor takes
                                    // for the password.
                                    var sp = new SecureString();
                                    foreach (var ch in pw)
                                        sp.AppendChar(ch);
                                    vals = new System.Management.Automation.PSCredential(user, sp);
                                    // The credential is set at once. vals then flows through the
                                    // steps below, which may set the same name again.
                                    psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                                }
                            }
                            catch (Exception exc)
                            {
                                // Any failure while reading or decrypting is logged and the value
                                // is skipped, so the variable stays unset.
                                PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get PSCredential");
                                continue;
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(v.Val))
                            continue;
                    }

                    // doEval is passed to IsEvaluationRequired to mark values taken from a
                    // condition holder or built as a non-Javascript expression.
                    bool doEval = false;
                    // A value containing a ConfitionObjectHolder element, either opened with
                    // attributes or self-closing, is replaced by the text of its PsSetValue
                    // element. Line breaks are stripped before parsing. On a parse failure the
                    // error is logged, and vals keeps whatever it held before.
                    if (v.Val != null && (v.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("PsSetValue");
                                reader.MoveToElement();
                                vals = reader.ReadElementContentAsString();
                                doEval = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    // For a GroupObjectHolder, vals becomes the attribute named by
                    // GuardianIdAttribute on that element. A parse failure only logs and leaves
                    // vals unchanged.
                    if (v.Val != null && (v.Val.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("GroupObjectHolder");
                                reader.MoveToAttribute(GuardianIdAttribute);
                                vals = reader.ReadContentAsString();
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get GroupObjectHolder");
                        }
                    }
                    // The rule is parsed from the value with line breaks removed. A Tag containing
                    // Javascript gives StringCode output; any other tag gives an Expression that
                    // is then marked for evaluation.
                    if (v.Val != null && (v.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                var rDef = Common.GenerationExpresion.GenerationExpresionRule.FromXml(v.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                vals = rDef.GetGenerationExpression(rDef.Tag.Contains("Javascript") ? Common.GenerationExpresion.GeneretionExpressionOutputType.StringCode : Common.GenerationExpresion.GeneretionExpressionOutputType.Expression);
                                if (rDef.Tag.Contains("Javascript"))
                                {
                                    // Assigning v.Val changes the entry in the rule's own list,
                                    // because a member cannot be assigned through a value-type
                                    // foreach variable. The switch test, IsEvaluationRequired and
                                    // any later call with this rule therefore see the generated
                                    // code, not the XML.
                                    v.Val = (string)vals;
                                }
                                else
                                {
                                    doEval = true;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // A malformed rule is logged, and the value continues with vals as it
                            // stood before this block.
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    // Switch settings read the raw v.Val, not vals. Only "true" in any letter case
                    // sets $true; anything else, including null or holder XML, sets $false, and no
                    // evaluation is done.
                    if (set.Syntax != null && set.Syntax.Contains("SwitchParameter"))
                    { 
                        vals = (v.Val != null && String.Compare(v.Val, "true", StringComparison.OrdinalIgnoreCase) == 0) ? true : false;
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);

                    }
                    else
                    {
                        // When evaluation is required, the value becomes the Value parameter of a
                        // Set-Variable command, which GetCommandScript renders as script text and
                        // psHost then invokes, so PowerShell computes the variable. The continue
                        // that follows skips the direct SetVariable below.
                        if (IsEvaluationRequired(v.Val, doEval))
                        {
                            try
                            {
                                // Commands is cleared first because AddScript appends to the
                                // pipeline psHost already holds, and Invoke would otherwise run
                                // earlier commands again. Clearing the error stream keeps older
                                // errors out of this run.
                                psHost.Commands.Clear();
                                if (psHost.Streams.Error != null)
                                    psHost.Streams.Error.Clear();
                                bool added = false;
                                var setCmd = new CmdLetCommand() { Command = "Set-Variable", CommandType = PsCommandTypeEnum.CmdLet, Parameters = new List<CmdLetParamsInfo>() 
                          { 
                             new CmdLetParamsInfo() {ParamName="Name", Value=varName},
                             new CmdLetParamsInfo() {ParamName="Value", Value=(string)vals}
                          } };
                                var str = GetCommandScript(psHost, setCmd, allCmd, pmExt, out added, BehaviorManager.GetBehavior(setCmd));
                                PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", str);
                                psHost.AddScript(str);
                                psHost.Invoke();

                                // Clearing again leaves psHost empty for the next value.
                                psHost.Commands.Clear();
                                continue;
                            }
                            catch (Exception exc)
                            {
                                // A failed evaluation is traced and the variable is left unset.
                                // Only FormInitializationScript with
                                // throwOnScriptInitializatrionParams set becomes an exception,
                                // which carries the original message.
                                PolicyManagerWindowsService.GetLog().Trace(exc, "InitFormVariables");
                                PolicyManagerWindowsService.GetLog().Trace(exc, "InitFormVariables");
                                if ((varName == "FormInitializationScript") & throwOnScriptInitializatrionParams)
                                {
                                    throw new Exception(String.Format("Initialization script syntax error. Details:\n{0}", exc.Message));
                                }
                                continue;
                            }
                        }
                        // Settings whose syntax mentions PSCredential are kept out of this trace,
                        // so a credential value is not written to the log.
                        if (set.Syntax == null || !(set.Syntax.Contains("PSCredential")))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("InitFormVariables SetVariable>> SetVariable name:{0}, vals:{1}, typ:{2}", varName ?? "", vals ?? "", vals != null ? vals.GetType().ToString() : "");
                        }
                        // Direct assignment. vals may be the original text, the normalised list, a
                        // credential, or a value extracted from holder XML.
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                    }
                }
            }
            // Query values go through the same steps as action values, with three differences. The
            // generation rule is handled before the group holder, a group holder value is set at
            // once and ends the iteration, and FormODataFilter is never evaluated through
            // Set-Variable.
            if (varInitType.HasFlag(VariableInitType.Query) && rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
            {
                foreach (var v in rule.QueryVarVals)
                {
                    String varName = v.Id;
                    // The same four names pass the scope filter here as for action values.
                    if (initOnlyActionScopeVars && !varName.Contains("FormActionScope") &&
                        Comparer<string>.Default.Compare(varName, "FormScope") != 0 &&
                        Comparer<string>.Default.Compare(varName, "FormCMDFilterAdditional") != 0 &&
                        Comparer<string>.Default.Compare(varName, "FormAdminUnitId") != 0)
                        continue;

                    PoShSetting set = null;
                    foreach (var fd in fds)
                    {
                        // Settings are looked up in QueryVariables, again taking the first form
                        // that has the id, compared case-insensitively.
                        set = fd.QueryVariables.Find(p => String.Compare(p.Id, varName, StringComparison.OrdinalIgnoreCase) == 0);
                        if (set != null)
                            break;
                    }


                    // An unknown query value is logged and skipped like an unknown action value.
                    if (set == null)
                    {
                        PolicyManagerWindowsService.GetLog().Error("InitFormVariables>> settings not found name:{0}", varName ?? "");
                        continue;
                    }
                    varName = varName.Replace(".", "");
                    object vals = v.Val;
                    if (varName == "FormSelectProperties" || varName == "FormSort")
                    {
                        if (!string.IsNullOrWhiteSpace((vals as string) ?? "") && !((string)vals).Trim().StartsWith("$") && !((string)vals).Trim().StartsWith("*"))
                        {
                            var arrs = ((string)vals).Split(_splitChar).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                            if (arrs.Count > 0)
                            {
                                vals = String.Join(",", arrs);
                            }
                            else { vals = ((string)vals).Trim(); }

                        }
                    }
                    // The mandatory check runs on the value after any list normalisation, so a
                    // whitespace-only value counts as missing.
                    if (set.Mandatory)
                    {
                        if (string.IsNullOrWhiteSpace((string)vals))
                        {
                            if (set.Syntax == null || !(set.Syntax.Contains("SwitchParameter")))
                            {
                                if (!ignoreMandatory)
                                {
                                    throw new Exception(String.Format(Resource.Error_Requiredparameterisnotspecified, set.Name ?? set.Id));
                                }


                            }
                        }
                    }
                    // Return Credentials for PSCredential parameters
                    if (v.Val != null && set.Syntax != null && set.Syntax.Contains("PSCredential"))
                    {
                        // Same credential handling as for action values: a decryption or parse
                        // failure logs the error and leaves the variable unset.
                        if (v.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && v.Val.EndsWith("/>"))
                        {
                            try
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(v.Val)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var user = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    var pw = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                    var sp = new SecureString();
                                    foreach (var ch in pw)
                                        sp.AppendChar(ch);
                                    vals = new System.Management.Automation.PSCredential(user, sp);
                                    psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                                }
                            }
                            catch (Exception exc)
                            {
                                PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get PSCredential");
                                continue;
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(v.Val))
                            continue;
                    }


                    bool doEval = false;
                    // Condition holders here also yield the PsSetValue text and force evaluation.
                    if (v.Val != null && (v.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("PsSetValue");
                                reader.MoveToElement();
                                vals = reader.ReadElementContentAsString();
                                doEval = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    // Because this block runs before the group holder check, a Javascript rule's
                    // generated code is already in v.Val when that check searches for a
                    // GroupObjectHolder element.
                    if (v.Val != null && (v.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                var rDef = Common.GenerationExpresion.GenerationExpresionRule.FromXml(v.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                vals = rDef.GetGenerationExpression(rDef.Tag.Contains("Javascript") ? Common.GenerationExpresion.GeneretionExpressionOutputType.StringCode : Common.GenerationExpresion.GeneretionExpressionOutputType.Expression);
                                if (rDef.Tag.Contains("Javascript"))
                                {
                                    v.Val = (string)vals;
                                }
                                else
                                {
                                    doEval = true;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    // Unlike the other groups, a group holder value here is set at once and the
                    // loop moves on, so neither the switch test nor evaluation sees it. On a parse
                    // failure, the value continues through the steps below with vals unchanged.
                    if (v.Val != null && (v.Val.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("GroupObjectHolder");
                                reader.MoveToAttribute(GuardianIdAttribute);
                                vals = reader.ReadContentAsString();
                                psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                                continue;
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get GroupObjectHolder");
                        }
                    }

                    if (set.Syntax != null && set.Syntax.Contains("SwitchParameter"))
                    {

                        // The switch value is taken from v.Val exactly as in the action group, so
                        // holder extraction has no effect on it.
                        vals = (v.Val != null && String.Compare(v.Val, "true", StringComparison.OrdinalIgnoreCase) == 0) ? true : false;
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);

                    }
                    else
                    {
                        if (IsEvaluationRequired(v.Val, doEval))
                        {
                            // FormODataFilter, matched on the original id ignoring case, bypasses
                            // the Set-Variable evaluation even when evaluation is required. It
                            // falls through to the direct assignment with whatever vals holds.
                            if (!System.StringComparer.OrdinalIgnoreCase.Equals("FormODataFilter", v.Id))
                                {
                                try
                                {
                                    // As in the action group, the pipeline and error stream are
                                    // cleared so that only this script runs.
                                    psHost.Commands.Clear();
                                    if (psHost.Streams.Error != null)
                                        psHost.Streams.Error.Clear();
                                    bool added = false;
                                    var setCmd = new CmdLetCommand()
                                    {
                                        Command = "Set-Variable",
                                        CommandType = PsCommandTypeEnum.CmdLet,
                                        Parameters = new List<CmdLetParamsInfo>() 
                          { 
                             new CmdLetParamsInfo() {ParamName="Name", Value=varName},
                             new CmdLetParamsInfo() {ParamName="Value", Value=(string)vals}
                          }
                                    };
                                    var str = GetCommandScript(psHost, setCmd, allCmd, pmExt, out added, BehaviorManager.GetBehavior(setCmd));
                                    PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", str);
                                    psHost.AddScript(str);
                                    psHost.Invoke();

                                    psHost.Commands.Clear();
                                    continue;
                                }
                                catch (Exception exc)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(exc, "InitFormVariables");
                                    // Only a failed FormInitializationScript evaluation can throw,
                                    // and only when the caller asked for it; every other failure
                                    // leaves the variable unset.
                                    if ((varName == "FormInitializationScript") & throwOnScriptInitializatrionParams)
                                    {
                                        throw new Exception(String.Format("Initialization script syntax error. Details:\n{0}", exc.Message));
                                    }
                                    continue;
                                }
                            }
                        }
                        if (set.Syntax == null || !(set.Syntax.Contains("PSCredential")))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("InitFormVariables SetVariable>> SetVariable name:{0}, vals:{1}, typ:{2}", varName ?? "", vals ?? "", vals != null ? vals.GetType().ToString() : "");
                        }
                        // Direct assignment for query values, reached when no evaluation ran or
                        // for FormODataFilter.
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                    }
                }
            }
            // Output values follow the action steps, with settings taken from OutputVariables and
            // the holders handled in the same order as for action values.
            if (varInitType.HasFlag(VariableInitType.Output) && rule.OutputVarVals != null && rule.OutputVarVals.Count > 0)
            {
                foreach (var v in rule.OutputVarVals)
                {
                    String varName = v.Id;
                    // The output filter is narrower: only names containing FormActionScope or
                    // equal to FormScope pass when initOnlyActionScopeVars is set.
                    if (initOnlyActionScopeVars && !varName.Contains("FormActionScope") && Comparer<string>.Default.Compare(varName, "FormScope") != 0)
                        continue;

                    PoShSetting set = null;
                    foreach (var fd in fds)
                    {
                        // First form with a case-insensitive id match supplies the output setting.
                        set = fd.OutputVariables.Find(p => String.Compare(p.Id, varName, StringComparison.OrdinalIgnoreCase) == 0);
                        if (set != null)
                            break;
                    }

                    if (set == null)
                    {
                        PolicyManagerWindowsService.GetLog().Error("InitFormVariables>> settings not found name:{0}", varName ?? "");
                        continue;
                    }
                    varName = varName.Replace(".", "");
                    object vals = v.Val;
                    if (varName == "FormSelectProperties" || varName == "FormSort")
                    {
                        if (!string.IsNullOrWhiteSpace((vals as string) ?? "") && !((string)vals).Trim().StartsWith("$") && !((string)vals).Trim().StartsWith("*"))
                        {
                            var arrs = ((string)vals).Split(_splitChar).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                            if (arrs.Count > 0)
                            {
                                vals = String.Join(",", arrs);
                            }
                            else { vals = ((string)vals).Trim(); }

                        }
                    }
                    // A blank mandatory output value throws unless the setting is a switch or
                    // ignoreMandatory is set.
                    if (set.Mandatory)
                    {
                        if (string.IsNullOrWhiteSpace((string)vals))
                        {
                            if (set.Syntax == null || !(set.Syntax.Contains("SwitchParameter")))
                            {
                                if (!ignoreMandatory)
                                {
                                    throw new Exception(String.Format(Resource.Error_Requiredparameterisnotspecified, set.Name ?? set.Id));
                                }

                            }
                        }
                    }
                    // Return Credentials for PSCredential parameters
                    if (v.Val != null && set.Syntax != null && set.Syntax.Contains("PSCredential"))
                    {
                        // Credential XML is decoded and decrypted as for the other groups. A blank
                        // credential value is skipped, and other text carries on as plain text.
                        if (v.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && v.Val.EndsWith("/>"))
                        {
                            try
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(v.Val)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    var user = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    var pw = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                    var sp = new SecureString();
                                    foreach (var ch in pw)
                                        sp.AppendChar(ch);
                                    vals = new System.Management.Automation.PSCredential(user, sp);
                                    psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                                }
                            }
                            catch (Exception exc)
                            {
                                PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get PSCredential");
                                continue;
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(v.Val))
                            continue;
                    }

                    bool doEval = false;
                    if (v.Val != null && (v.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("PsSetValue");
                                reader.MoveToElement();
                                vals = reader.ReadElementContentAsString();
                                doEval = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    // Unlike in the query group, the group holder value here does not end the
                    // iteration and can still be replaced by a generation rule below.
                    if (v.Val != null && (v.Val.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                reader.ReadToFollowing("GroupObjectHolder");
                                reader.MoveToAttribute(GuardianIdAttribute);
                                vals = reader.ReadContentAsString();
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get GroupObjectHolder");
                        }
                    }

                    if (v.Val != null && (v.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                    {
                        try
                        {
                            using (XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                var rDef = Common.GenerationExpresion.GenerationExpresionRule.FromXml(v.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                vals = rDef.GetGenerationExpression(rDef.Tag.Contains("Javascript") ? Common.GenerationExpresion.GeneretionExpressionOutputType.StringCode : Common.GenerationExpresion.GeneretionExpressionOutputType.Expression);
                                if (rDef.Tag.Contains("Javascript"))
                                {
                                    // The rule's stored output value is replaced by the generated
                                    // Javascript code, as in the other groups.
                                    v.Val = (string)vals;
                                }
                                else
                                {
                                    doEval = true;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Faild to get ConfitionObjectHolder");
                        }
                    }
                    if (set.Syntax != null && set.Syntax.Contains("SwitchParameter"))
                    {
                        // Only "true", ignoring case, gives $true for an output switch.
                        vals = (v.Val != null && String.Compare(v.Val, "true", StringComparison.OrdinalIgnoreCase) == 0) ? true : false;
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);


                    }
                    else
                    {
                        // Evaluated output values are set through a generated Set-Variable script
                        // and skip the direct assignment below.
                        if (IsEvaluationRequired(v.Val, doEval))
                        {
                            try
                            {
                                psHost.Commands.Clear();
                                if (psHost.Streams.Error != null)
                                    psHost.Streams.Error.Clear();
                                bool added = false;
                                var setCmd = new CmdLetCommand()
                                {
                                    Command = "Set-Variable",
                                    CommandType = PsCommandTypeEnum.CmdLet,
                                    Parameters = new List<CmdLetParamsInfo>() 
                          { 
                             new CmdLetParamsInfo() {ParamName="Name", Value=varName},
                             new CmdLetParamsInfo() {ParamName="Value", Value=(string)vals}
                          }
                                };
                                var str = GetCommandScript(psHost, setCmd, allCmd, pmExt, out added, BehaviorManager.GetBehavior(setCmd));
                                PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", str);
                                psHost.AddScript(str);
                                psHost.Invoke();

                                psHost.Commands.Clear();
                                continue;
                            }
                            catch (Exception exc)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(exc, "InitFormVariables");
                                PolicyManagerWindowsService.GetLog().Trace(exc, "InitFormVariables");
                                // A failed FormInitializationScript evaluation is rethrown only
                                // when throwOnScriptInitializatrionParams is set.
                                if ((varName == "FormInitializationScript") & throwOnScriptInitializatrionParams)
                                {
                                    throw new Exception(String.Format("Initialization script syntax error. Details:\n{0}", exc.Message));
                                }
                                continue;
                            }
                        }
                        if (set.Syntax == null || !(set.Syntax.Contains("PSCredential")))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("InitFormVariables SetVariable>> SetVariable name:{0}, vals:{1}, typ:{2}", varName ?? "", vals ?? "", vals != null ? vals.GetType().ToString() : "");
                        }
                        // Direct assignment for output values that needed no evaluation.
                        psHost.Runspace.SessionStateProxy.SetVariable(varName, vals);
                    }
                }

            }
            // After all groups, the command list and error stream are cleared once more, so psHost
            // goes back to the caller with an empty pipeline even when no script ran. The early
            // returns above skip this cleanup and leave psHost as it was.
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null)
                psHost.Streams.Error.Clear();
            PolicyManagerWindowsService.GetLog().Trace("InitFormVariables<<"); 

        }

        #endregion
        #endregion

    }
}
