/*
 * Turns stored command descriptions into PowerShell command text and uses a live PowerShell
 * instance to check, before each parameter is written, whether its value would come out empty.
 * GetCommandScript picks the command name, merges the parameter sources into one list, detects a
 * parameter that binds from the pipeline and hands the list to GetParametersString, which renders
 * each "-Name value" pair. Parameter values may be placeholders, variable references, script
 * blocks, encrypted credential XML or holder XML, and each form is resolved in turn. Probe scripts
 * share the caller's PowerShell instance, so its Commands list and Error stream are cleared before
 * and after each probe. AddCmdLetFromCommand adds commands as objects rather than text,
 * GetAllFunctions collects the CommandInfo list that the other methods look parameters up in, and
 * EvaluateExpression resolves a single stored expression to a string.
 */
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Ad.CmdLets;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Xml;
using ApplicationException = System.ApplicationException;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// A custom console host implementation. A limited number of public methods, besides the 
    /// public overrides are defined that are specific to this implementation.
    /// </summary>
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Returns the pairs joined as "-Name value " and trimmed at the end, in the list's order;
        /// parameters that GetParamInfo can't find for the command are dropped. psHost is both a
        /// script runner for probes and the session whose variables are read and, for credentials,
        /// written, so the returned text depends on that session's state. Only the $_ probe reads
        /// pipeDefultParameterAdded; behavior being null turns off every emptiness probe for
        /// non-switch parameters.
        /// </summary>
        public static string GetParametersString(PowerShell psHost, List<CmdLetParamsInfo> paramsList, CmdLetCommand cmd,
            List<CommandInfo> cmdInfos, BehaviorManager behavior, bool pipeDefultParameterAdded, string pipeParamName)
        {
            // A null or empty list gives an empty string, so GetCommandScript appends nothing
            // after the command name.
            if (paramsList == null || paramsList.Count == 0)
                return string.Empty;
            var mScriptBlock = new StringBuilder();

            foreach (var param in paramsList)
            {
                // GetParamInfo matches the command and parameter name against cmdInfos; a null
                // result means the command doesn't declare this name, so the parameter is left out
                // of the text.
                var paramInfo = GetParamInfo(cmd.Command, param.ParamName, cmdInfos);

                if (paramInfo == null)
                {
                    continue;
                }
               
                // Switches never get a positional value: each one is written as "-Name", as
                // "-Name:$False", or left out when its value evaluates to null.
                if (paramInfo.ParameterType == typeof(SwitchParameter))
                    {
                        //If exception ignore it
                        //if ($Null then do not ouput it
                        PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Append Swith Param:{0}", param.ParamName);
                        // The match is exact and case-sensitive, so only "Confirm" with a trimmed
                        // value of "$False" takes this short path and is written without running
                        // any script.
                        if (string.Compare(param.ParamName, "Confirm") == 0 && !string.IsNullOrWhiteSpace(param.Value) && string.Compare(param.Value.Trim(), "$False") == 0)
                        {
                            mScriptBlock.AppendFormat("-{0}:$False ", param.ParamName);
                            PolicyManagerWindowsService.GetLog().Trace("Fix Confirm parameter to -Confirm:$False");
                        }
                        else
                        {
                            bool isFalse = false;
                            bool isNull = false;
                            // A non-blank value is run as a script: a null first result marks the
                            // switch as null and a boolean false marks it as false. A blank value
                            // runs nothing and leaves both flags false, so the switch is written
                            // as present, which is what GetCommandScript relies on when it adds
                            // hidden switches with empty defaults.
                            if (!string.IsNullOrWhiteSpace(param.Value))
                            {
                                try
                                {
                                    // The instance is shared, so earlier commands and errors are
                                    // removed first; otherwise AddScript would append to a pending
                                    // pipeline and old errors would stay in the stream.
                                    if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                    psHost.Commands.Clear();
                                    psHost.AddScript(param.Value);
                                    var ret = psHost.Invoke();
                                    psHost.Commands.Clear();
                                    if (ret != null && ret[0] == null)
                                        isNull = true;
                                    else if (ret != null && ret[0].BaseObject is bool && (bool)ret[0].BaseObject == false)
                                        isFalse = true;
                                }
                                catch (Exception ex)
                                {
                                    // A failing probe is only logged; both flags keep their
                                    // defaults and the switch is then written as present.
                                    PolicyManagerWindowsService.GetLog().Trace(ex, "Fix Switch");
                                }
                                finally
                                {
                                    // The finally block leaves the shared instance with no
                                    // commands and no errors even when Invoke throws, so the next
                                    // probe or caller starts from an empty state.
                                    psHost.Commands.Clear();
                                    if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                }
                            }
                            // With DontClearTargetSystemValue set, a switch that evaluated to null
                            // is still written; isFalse stays false in that case, so it comes out
                            // as "-Name ".
                            if (behavior != null && behavior.DontClearTargetSystemValue)
                                isNull = false;
                            if (isNull == false)
                            {
                                if (isFalse == false)
                                {
                                    mScriptBlock.AppendFormat("-{0} ", param.ParamName);
                                }
                                else
                                {
                                    mScriptBlock.AppendFormat("-{0}:$False ", param.ParamName);
                                }
                            }
                        }
                        continue;
                    }
                        // Non-switch parameters with a null value are skipped; the value is
                        // trimmed before every check below.
                        if (param.Value != null)
                        {
                            string currentVariableName = param.Value;
                            currentVariableName = currentVariableName.Trim();

                            // A "[[[Other]]]" placeholder is replaced with the value of the
                            // parameter named Other from the same list. Only the name between the
                            // first "[[[" and the first "]]]" is taken, but Replace then swaps
                            // every occurrence of that exact placeholder.
                            int startReplaceTargetIndex = currentVariableName.IndexOf("[[[");
                            if (startReplaceTargetIndex != -1)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Replace: {0}", currentVariableName);
                                var endReplaceTargetIndex = currentVariableName.IndexOf("]]]");
                                if (endReplaceTargetIndex != -1)
                                {
                                    var paramName = currentVariableName.Substring(startReplaceTargetIndex + 3, endReplaceTargetIndex - startReplaceTargetIndex - 3);
                                    if (!string.IsNullOrWhiteSpace(paramName))
                                    {
                                        // The lookup is ordinal and case-sensitive; a missing or
                                        // blank target leaves the default "$AD_DefaultDN"
                                        // reference in place.
                                        var foundValue = paramsList.Find(pN => string.CompareOrdinal(pN.ParamName, paramName) == 0);
                                        var replceValue = "$AD_DefaultDN";                                      
                                        if (foundValue != null && !string.IsNullOrWhiteSpace(foundValue.Value))
                                        {
                                            // The prefix checks run on the untrimmed value and the
                                            // trim is applied afterwards. Values starting with "$"
                                            // or "(" are kept, "{...}" becomes "({...})", quoted
                                            // text is kept and anything else is quoted. Example:
                                            // Path = C:\a gives "Get-X [[[Path]]]" -> "Get-X
                                            // \"C:\a\"".
                                            if (foundValue.Value.StartsWith("$") || foundValue.Value.StartsWith("("))
                                                replceValue = foundValue.Value.Trim();
                                            else if (foundValue.Value.StartsWith("{"))
                                                replceValue = "(" + foundValue.Value.Trim() + ")";
                                            else if (!foundValue.Value.StartsWith("\""))
                                                replceValue = "\"" + foundValue.Value.Trim() + "\"";
                                            else
                                                replceValue = foundValue.Value.Trim();
                                        }                                      
                                        currentVariableName = currentVariableName.Replace("[[[" + paramName + "]]]", replceValue);
                                        PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Replace Result: {0}", currentVariableName);
                                    }
                                }                              
                            }

                            // The probes below run only when behavior is set and
                            // DontClearTargetSystemValue is false; their purpose is to leave a
                            // parameter out rather than pass an empty value to the target system.
                            if (behavior != null && !behavior.DontClearTargetSystemValue)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> ClearTargetSystemValue if null ");
                                // A value that became blank after substitution is left out
                                // entirely.
                                if (string.IsNullOrWhiteSpace(currentVariableName))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Param:{0} - is Empty, skipped", param.ParamName);
                                    continue;
                                }

                                // A "{$Null}" prefix, in any case, is turned into an empty string
                                // literal, so the parameter is still passed but with "".
                                if (currentVariableName.StartsWith("{$Null}", StringComparison.OrdinalIgnoreCase))
                                {
                                    currentVariableName = "\"\"";
                                }
                                else if (currentVariableName.StartsWith("$") && (currentVariableName.IndexOfAny(new char[] { ',', '\\', '/', '.', '(', ')', '[', ']', '{', '}' }) == -1)
                                    && !currentVariableName.StartsWith("$Null", StringComparison.OrdinalIgnoreCase) && !currentVariableName.StartsWith("$True", StringComparison.OrdinalIgnoreCase) && !currentVariableName.StartsWith("$False", StringComparison.OrdinalIgnoreCase))
                                {
                                    //ClearIfEmpty  context variable
                                    PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Param:{0}  value: {1} detected as variable, check its value in runspace", param.ParamName, currentVariableName);
                                    // This branch handles a bare variable reference such as
                                    // "$Title" or "$global:Title": it starts with "$", has no
                                    // punctuation that would make it an expression, and isn't
                                    // $Null, $True or $False. Every "$" is stripped to get the
                                    // session variable name.
                                    var propName = currentVariableName.Replace("$", "");
                                    // For "global:Title", splitting on ':' keeps "Title", the name
                                    // GetVariable expects.
                                    if (propName.StartsWith("global:"))
                                        propName = propName.Split(':')[1];

                                    try
                                    {
                                        // A ScriptBlock value gets its source text inspected; a
                                        // null or blank string value causes the parameter to be
                                        // skipped; any other value keeps the "$Name" text
                                        // unchanged.
                                        var propValue1 = psHost.Runspace.SessionStateProxy.GetVariable(propName);
                                        if (propValue1 is ScriptBlock && ((ScriptBlock)propValue1).Ast != null && !string.IsNullOrWhiteSpace(((ScriptBlock)propValue1).Ast.Extent.Text))
                                        {
                                            var scriptB = ((ScriptBlock)propValue1).Ast.Extent.Text;
                                            // The extent text must match exactly: "{$PutRawNull}"
                                            // passes a real $Null and "{$Null}" passes an empty
                                            // string.
                                            if (string.Compare(scriptB, "{$PutRawNull}") == 0)
                                            {
                                                currentVariableName = "$Null";
                                            }
                                            else if (string.Compare(scriptB, "{$Null}") == 0)
                                            {
                                                currentVariableName = "\"\"";
                                            }
                                            else if (scriptB.Contains("$") && !scriptB.Contains("-") && !scriptB.Contains("%") && !scriptB.Contains("foreach") && !scriptB.Contains("ForEach-Object"))
                                            {
                                                // Only blocks that reference variables and contain
                                                // no '-', '%', "foreach" or "ForEach-Object" are
                                                // probed; other blocks keep the variable reference
                                                // as is.
                                                string scJ = string.Empty;

                                                // A block using $_ is fed $LastResult through the
                                                // pipeline only when results aren't ignored, no
                                                // pipeline-bound parameter was found and LastResult
                                                // exists. Otherwise the block is invoked directly.
                                                // Either probe returns True when the outcome is null
                                                // or an empty string. behavior is non-null here
                                                // because of the check at the start of this branch.
                                                if (scriptB.Contains("$_") && behavior.IgnoreResult == false && pipeDefultParameterAdded == false && psHost.Runspace.SessionStateProxy.GetVariable("LastResult") != null)
                                                    scJ = string.Format("$rtmpCalc_ = ($LastResult | Write-Output -InputObject {0}); $rtmpCalc_ -eq $null -or $rtmpCalc_ -eq ''", scriptB);
                                                else
                                                    scJ = string.Format("$rtmpCalc_ = (Write-Output -InputObject {0}.InvokeReturnAsIs()); $rtmpCalc_ -eq $null -or $rtmpCalc_ -eq ''", scriptB);
                                                   

                                                try
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> ScriptBlock: {0} - check", scJ);
                                                    if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                                    psHost.Commands.Clear();
                                                    psHost.AddScript(scJ);
                                                    var ret = psHost.Invoke();
                                                    psHost.Commands.Clear();
                                                    // A True result means the variable would pass
                                                    // nothing, so the parameter is left out.
                                                    if (ret != null && ret[0].BaseObject is bool && (bool)ret[0].BaseObject)
                                                    {
                                                        PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> ScriptBlock [null] Variable: {0} [{1}] - is empty in current session, skipped", currentVariableName, scriptB);
                                                        continue;
                                                    }

                                                    // Errors written to the stream during the probe also
                                                    // cause the parameter to be skipped, even when the
                                                    // probe itself returned False.
                                                    if (psHost.Streams.Error != null && psHost.Streams.Error.Count > 0)
                                                    {
                                                        PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> ScriptBlock [error] Variable: {0} [{1}] - is empty in current session, skipped", currentVariableName, scriptB);
                                                        continue;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace(ex, string.Format("GetParametersString>>ScriptBlock | check its value in runspace: Variable: {0} [{1}]", currentVariableName, scriptB));
                                                    // A throwing probe skips the parameter instead of
                                                    // passing a value that can't be evaluated.
                                                    continue;
                                                }
                                                finally
                                                {
                                                    psHost.Commands.Clear();
                                                    if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                                }
                                            }
                                        }
                                        else if (propValue1 == null || (propValue1 is string && string.IsNullOrWhiteSpace(propValue1 as string)))
                                        {
                                            // A variable that is missing, null, or blank text in
                                            // the session causes the parameter to be skipped.
                                            PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> Variable: {0} - is empty in current session, skipped", currentVariableName);
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Failures in the variable lookup itself are only logged;
                                        // the parameter is then written with its "$Name" text.
                                        PolicyManagerWindowsService.GetLog().Trace(ex, "GetParametersString | check its value in runspace");
                                    }
                                }
                                else if (currentVariableName.StartsWith("$") && currentVariableName.IndexOfAny(new char[] { ',', '\\', '/', '(', ')'}) == -1 && (currentVariableName.IndexOfAny(new char[] { '.', '[', ']' }) != -1)
                                    && !currentVariableName.StartsWith("$Null", StringComparison.OrdinalIgnoreCase) && !currentVariableName.StartsWith("$True", StringComparison.OrdinalIgnoreCase) && !currentVariableName.StartsWith("$False", StringComparison.OrdinalIgnoreCase) 
                                    || (currentVariableName.StartsWith("(GetCredentialParam") || currentVariableName.StartsWith("(GetCredentialsByDn")))
                                {
                                    // Member or index expressions such as "$u.Name" or "$list[0]",
                                    // and calls starting with "(GetCredentialParam" or
                                    // "(GetCredentialsByDn", are probed here. Because && binds
                                    // tighter than ||, those two prefixes take this branch
                                    // whatever the other tests say. Example: "$u.Name" runs
                                    // "$rtmpCalc_ = {$u.Name}.InvokeReturnAsIs();$rtmpCalc_ -eq
                                    // $null -or $rtmpCalc_ -eq ''"; the tripled braces in the
                                    // format string produce the literal braces.
                                    try
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("GetParametersString>>InvokeReturnAsIsVariable: {0} - check", currentVariableName);
                                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                        psHost.Commands.Clear();
                                        psHost.AddScript(string.Format("$rtmpCalc_ = {{{0}}}.InvokeReturnAsIs();$rtmpCalc_ -eq $null -or $rtmpCalc_ -eq ''", currentVariableName));
                                        var ret = psHost.Invoke();
                                        psHost.Commands.Clear();
                                        // A null or empty result, any error in the stream, or an
                                        // exception causes the parameter to be skipped; only a
                                        // value that evaluates to something is written.
                                        if (ret != null && ret[0].BaseObject is bool && (bool)ret[0].BaseObject)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> InvokeReturnAsIs [null] Variable: {0} - is empty in current session, skipped", currentVariableName);
                                            continue;
                                        }
                                        if (psHost.Streams.Error != null && psHost.Streams.Error.Count > 0)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("GetParametersString>> InvokeReturnAsIs [error] Variable: {0} - is empty in current session, skipped", currentVariableName);
                                            continue;
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace(ex, "GetParametersString>> InvokeReturnAsIs | check its value in runspace");
                                        continue;
                                    }
                                    finally
                                    {
                                        psHost.Commands.Clear();
                                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                    }
                                }
                            }
                            // Catches an empty trimmed value when the probe branch didn't run,
                            // that is when behavior is null or DontClearTargetSystemValue is set.
                            if (currentVariableName.Length == 0) continue;
                            
                            // Credential XML for a PSCredential parameter is turned into a
                            // PSCredential stored in a fresh session variable named "PSCred" plus
                            // 32 hex digits. The text becomes a reference to that variable, so no
                            // password appears in the command text.
                            if (paramInfo.ParameterType == typeof(PSCredential) && currentVariableName.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && currentVariableName.EndsWith("/>"))
                            {
                                try
                                {
                                    if (currentVariableName.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                                    {
                                        // Values containing this marker are first passed through
                                        // DbManager.ConvertXmlPasswordFromPrevVersion, and the
                                        // parsing below reads its output.
                                        currentVariableName = DbManager.ConvertXmlPasswordFromPrevVersion(currentVariableName, true);
                                    }
                                    using (var reader = XmlReader.Create(new StringReader(currentVariableName)))
                                    {
                                        // Attribute U holds the user name. Attribute P is
                                        // decrypted by DataProtector.DecryptStringAes with the key
                                        // from DbManager.GetEk.
                                        reader.ReadToFollowing("Credentials");
                                        reader.MoveToAttribute("U");
                                        var user = reader.ReadContentAsString();
                                        reader.MoveToAttribute("P");
                                        var pass = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                                        var cVar = string.Format("PSCred{0}", Guid.NewGuid().ToString("N"));
                                        var secureString = new SecureString();
                                        // PSCredential takes a SecureString, so the decrypted text
                                        // is copied into one character by character.
                                        foreach (var c in pass) secureString.AppendChar(c);
                                        var cred = new PSCredential(user, secureString);
                                        psHost.Runspace.SessionStateProxy.SetVariable(cVar, cred);
                                        currentVariableName = string.Format("${0}", cVar);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // On any failure the error is logged and the value keeps its
                                    // raw XML text.
                                    PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get PSCredential");

                                }
                            }
                            
                            // Condition holder XML is replaced by the text content of its first
                            // PsSetValue element. CR and LF are removed before parsing, so
                            // multi-line content comes out joined.
                            if (currentVariableName.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal)!=-1 || currentVariableName.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1)
                            {
                                try
                                {
                                    using (var reader = XmlReader.Create(new StringReader(currentVariableName.Trim().Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("PsSetValue");
                                        reader.MoveToElement();
                                        currentVariableName = reader.ReadElementContentAsString();                                       
                                    }
                                }
                                catch (Exception ex)
                                {
                                    PolicyManagerWindowsService.GetLog().Error(ex, "Failed to get ConfitionObjectHolder");
                                }
                            }
                            // Rule XML is turned into an expression. The output is JavaScript when
                            // the rule's Tag contains "Javascript" and PowerShell otherwise;
                            // failures log and keep the XML text.
                            if (currentVariableName.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || currentVariableName.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                            {
                                try
                                {
                                    var exRule = GenerationExpresionRule.FromXml(currentVariableName);                                    
                                    currentVariableName = exRule.GetGenerationExpression(exRule.Tag.Contains("Javascript") ? GeneretionExpressionOutputType.JavaScript : GeneretionExpressionOutputType.Powershell);
                                }
                                catch (Exception ex)
                                {
                                    PolicyManagerWindowsService.GetLog().Error(ex, "Failed to get ConfitionObjectHolder");
                                }
                            }
                            // Group holder XML is replaced by the value of the attribute named by
                            // GuardianIdAttribute on the first GroupObjectHolder element.
                            if (currentVariableName.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || currentVariableName.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1)
                            {
                                try
                                {
                                    using (var reader = XmlReader.Create(new StringReader(currentVariableName.Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("GroupObjectHolder");
                                        reader.MoveToAttribute(GuardianIdAttribute);
                                        currentVariableName = reader.ReadContentAsString();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get GroupObjectHolder");
                                }
                            }

                            // A value that contains a space and doesn't start with @, ", ( or { is
                            // wrapped in double quotes, with inner quotes escaped by a backtick so
                            // it stays one argument. Example: a"b c becomes "a`"b c".
                            if (currentVariableName.IndexOf("@", StringComparison.Ordinal) != 0 && currentVariableName.IndexOf("\"", StringComparison.Ordinal) != 0  && currentVariableName.IndexOf("(", StringComparison.Ordinal) != 0 && currentVariableName.IndexOf("{", StringComparison.Ordinal) != 0 && currentVariableName.IndexOf(" ", StringComparison.Ordinal) != -1)
                            {
                                currentVariableName = string.Format("\"{0}\"", currentVariableName.Replace("\"", "`\""));
                            }
                            // Each pair ends with a space; the final Trim removes the last one.
                            mScriptBlock.AppendFormat("-{0} {1} ", param.ParamName, currentVariableName);
                        }
                    }
            
            return mScriptBlock.ToString().Trim();
        }

        /// <summary>
        /// Builds "Name -A x -B y" for one stored command. The out flag reports whether any written
        /// parameter can bind from the pipeline, and the same flag is passed to GetParametersString
        /// for the $_ probe.
        /// </summary>
        public static string GetCommandScript(PowerShell psHost, CmdLetCommand cmd, List<CommandInfo> cmdInfos,
            List<PmExtension> pmExtModules, out bool pipeDefultParameterAdded, BehaviorManager behavior)
        {
            pipeDefultParameterAdded = false;

            StringBuilder mScriptBlock = new StringBuilder();

            var cmdName = cmd.Command;

            var cmdInfo1 = cmdInfos.Find(c => string.CompareOrdinal(c.Name, cmd.Command) == 0);
            // The module prefix is used only for commands that cmdInfos lists as cmdlets and whose
            // module name doesn't start with "tmp_"; for example, module Mod and Get-Thing give
            // "Mod\Get-Thing".
            if (cmdInfo1 != null && cmdInfo1.CommandType == CommandTypes.Cmdlet && !string.IsNullOrEmpty(cmd.Module) && !cmd.Module.StartsWith("tmp_"))
                cmdName = cmd.Module + "\\" + cmdName;
            // A name containing a space would split into several tokens, so it is quoted and run
            // with the call operator as & "name".
            if (cmdName.IndexOf(' ') != -1)
                mScriptBlock.AppendFormat("& \"{0}\"", cmdName);
            else
                mScriptBlock.Append(cmdName);
            mScriptBlock.Append(" ");
            // Names are de-duplicated with ordinal comparison and the first entry wins, so
            // Parameters override CommonParameters, and both override hidden extension defaults.
            var paramsListForSerialize = new List<CmdLetParamsInfo>();
            if (cmd.Parameters != null && cmd.Parameters.Count > 0)
            {
                foreach (var p in cmd.Parameters)
                {
                    if (paramsListForSerialize.Find(o => string.CompareOrdinal(o.ParamName, p.ParamName) == 0) == null)
                        paramsListForSerialize.Add(p);
                }
            }
            if (cmd.CommonParameters != null && cmd.CommonParameters.Count > 0)
            {
                foreach (var p in cmd.CommonParameters)
                {
                    if (paramsListForSerialize.Find(o => string.CompareOrdinal(o.ParamName, p.ParamName) == 0) == null)
                        paramsListForSerialize.Add(p);
                }
            }

            // For PSModule commands, hidden parameters of the matching extension command
            // contribute their defaults, since the user can't set them directly.
            if(pmExtModules != null && cmd.CommandType == PsCommandTypeEnum.PSModule)
            {
                var ex = pmExtModules.Find(o => string.CompareOrdinal(cmd.ExtModuleID, o.Id) == 0);
                if (ex != null && ex.Commands != null)
                {
                    var exCmd = ex.Commands.Find(z => string.CompareOrdinal(cmd.ExtCommandID, z.Id) == 0);
                    if (exCmd != null && exCmd.Parameters != null )
                    {

                        foreach (var ps in exCmd.Parameters)
                        {
                            if (ps.Hidden)
                            {
                                var paramInfo = GetParamInfo(cmd.Command, ps.Name, cmdInfos);
                                var isSwitch = false;
                                if(paramInfo!=null && paramInfo.SwitchParameter)
                                {
                                    isSwitch = true;
                                }
                                string val = ps.Default;
                                if (!string.IsNullOrEmpty(val))
                                {
                                    // A non-empty default is added unless the parameter is a
                                    // switch whose default is "false" (in any case), which would
                                    // otherwise turn the switch on.
                                    if ((isSwitch==false || string.Compare(val, "false", StringComparison.OrdinalIgnoreCase)!=0) && paramsListForSerialize.Find(o => string.CompareOrdinal(o.ParamName, ps.Name) == 0) == null)
                                        paramsListForSerialize.Add(new CmdLetParamsInfo
                                        {
                                            ParamName = ps.Name,
                                            Value = val
                                        });
                                }
                                //for switch not set value is empty
                                else if (isSwitch && paramsListForSerialize.Find(o => string.CompareOrdinal(o.ParamName, ps.Name) == 0) == null)
                                    paramsListForSerialize.Add(new CmdLetParamsInfo
                                    {
                                        ParamName = ps.Name,
                                        Value = val
                                    });
                            }
                        }
                    }
                    else
                        PolicyManagerWindowsService.GetLog().Error("Command with specified id not found:{0}, module:{1}", cmd.ExtModuleID, cmd.ExtCommandID);
                }
                else
                    PolicyManagerWindowsService.GetLog().Error("Command in specified module id not found:{0}",cmd.ExtCommandID);
            }
            var pipeParamName = string.Empty;
            if (paramsListForSerialize.Count > 0)
            {
                foreach (var param in paramsListForSerialize)
                {
                    var paramInfo = GetParamInfo(cmd.Command, param.ParamName, cmdInfos);

                    if (paramInfo == null)
                    {
                        continue;
                    }
                    // Any parameter set with ValueFromPipeline sets the flag. The break leaves
                    // only the inner loop, so pipeParamName ends up as the last such parameter in
                    // list order, and the flag is never reset once set.
                    foreach (var ps in paramInfo.ParameterSets)
                    {
                        if (ps.Value != null && ps.Value.ValueFromPipeline)
                        {
                            pipeDefultParameterAdded = true;
                            pipeParamName = param.ParamName ?? string.Empty;
                            break;
                        }
                    }
                }
                // The rendered parameters get a trailing space, which the final Trim removes.
                mScriptBlock.Append(GetParametersString(psHost, paramsListForSerialize, cmd, cmdInfos, behavior, pipeDefultParameterAdded, pipeParamName));
                mScriptBlock.Append(" ");
            }
            return mScriptBlock.ToString().Trim();
        }

        /// <summary>
        /// Add a command (cmdlet/function) to an existing PowerShell object.The
        /// expectation is that the callers of these methods are familiar with PS.
        /// This is not meant as an API for providing a PS experience to execute commands or scripts.
        /// </summary>
        public static PowerShell AddCmdLetFromCommand(PowerShell ps, CmdLetCommand cmd, List<CommandInfo> cmdInfos)
        {
            // Only CmdLet and PSModule commands are added; other types return ps unchanged.
            // Parameters go in as objects through AddParameter, so no quoting or evaluation from
            // GetParametersString applies here, and the command name isn't module-qualified.
            if (cmd.CommandType == PsCommandTypeEnum.CmdLet || cmd.CommandType == PsCommandTypeEnum.PSModule)
            {
                ps.AddCommand(cmd.Command);

                // Switch parameters are added by name only, whatever their stored value; other
                // parameters pass Value as given. Parameters are added before CommonParameters,
                // with no de-duplication.
                foreach (var param in cmd.Parameters)
                    if (GetParamInfo(cmd.Command, param.ParamName, cmdInfos).SwitchParameter)
                        ps.AddParameter(param.ParamName);
                    else
                        ps.AddParameter(param.ParamName, param.Value);

                foreach (var param in cmd.CommonParameters)
                {
                    if (GetParamInfo(cmd.Command, param.ParamName, cmdInfos).SwitchParameter)
                        ps.AddParameter(param.ParamName);
                    else
                        ps.AddParameter(param.ParamName, param.Value);
                }
            }
            return ps;
        }
        /// <summary>
        /// Runs Get-Command on the given instance and returns the CommandInfo objects it yields,
        /// keeping the first entry for each name compared case-insensitively. The Get-Command stays
        /// in ps.Commands after return, so callers clear the list before reusing the instance, as
        /// GetParametersString does.
        /// </summary>
        public static List<CommandInfo> GetAllFunctions(PowerShell ps)
        {
            var funcs = new List<CommandInfo>();
           
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetAllFunctions");
                ps.Commands.Clear();
                if (ps.Streams.Error != null) ps.Streams.Error.Clear();
                ps.Commands.Clear();              

                var result = ps.AddCommand("Get-Command").Invoke();
                foreach (PSObject r in result)
                {
                    var item = r.BaseObject as CommandInfo;
                    // Results that aren't CommandInfo, and repeated names, are skipped.
                    if (item==null || funcs.Find(c => string.Compare(c.Name, item.Name, StringComparison.OrdinalIgnoreCase) == 0) != null) continue;
                    funcs.Add(item);                                                   
                }

                // Errors Get-Command writes are only traced; the commands it did return are still
                // used.
                var err = ps.Streams.Error;
                if (err != null && err.Count > 0)
                {
                    StringBuilder errorMessages = new StringBuilder();
                    foreach (var error in err)
                    {
                        errorMessages.AppendLine(error.ToString());                        
                    }
                    PolicyManagerWindowsService.GetLog().Trace("GetAllFunctions {0}", errorMessages.ToString());
                }
                else
                    PolicyManagerWindowsService.GetLog().Trace("GetAllFunctions - No Error");
            }
            catch(Exception ex)
            {
                // An exception is traced and the list built so far, possibly empty, is returned.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetAllFunctions");

            }
            return funcs;
        }
        /// <summary>
        /// Evaluate powerShell XMLScript
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="expr"></param>
        /// <returns></returns>
        public static string EvaluateExpression(PowerShell ps, string expr)
        {
            // A null expression is treated as empty. The checks below use the trimmed text, but
            // when nothing matches the original untrimmed string is returned.
            string mScriptBlock = expr ??string.Empty;

            var v = mScriptBlock.Trim();
            // Condition holder XML yields the text of its PsSetValue element; on a parse failure
            // the original expression is kept.
            if (v.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || v.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1)
            {
                try
                {
                    using (var reader = XmlReader.Create(new StringReader(v.Replace("\r", "").Replace("\n", ""))))
                    {
                        reader.ReadToFollowing("PsSetValue");
                        reader.MoveToElement();
                        mScriptBlock = reader.ReadElementContentAsString();
                    }                  
                }
                catch(Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "EvaluateExpression|C");
                }
            }
            // Rule XML is turned into a JavaScript or PowerShell expression depending on its Tag.
            // The else below belongs to this test, so script evaluation happens only for text that
            // isn't rule XML.
            if (v.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || v.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
            {
                try
                {
                    var exRule = GenerationExpresionRule.FromXml(v);
                    mScriptBlock = exRule.GetGenerationExpression(exRule.Tag.Contains("Javascript") ? GeneretionExpressionOutputType.JavaScript : GeneretionExpressionOutputType.Powershell);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "EvaluateExpression|C");
                }
            }
            else if (v.StartsWith("$") || v.StartsWith("($"))
            {
                ps.Commands.Clear();
                ps.AddScript(v);
                try
                {
                    var results = ps.Invoke();
                    ps.Commands.Clear();
                    // Only a string first result replaces the expression; any other result type
                    // leaves the input text as the return value.
                    if (results != null && results[0] != null && results[0].BaseObject is string)
                        mScriptBlock = (string)results[0].BaseObject;
                }
                catch (Exception ex)
                {
                    // Failures are traced and the input text is returned unchanged.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "EvaluateExpression");
                }
            }
            return mScriptBlock;
        }
    }
}
