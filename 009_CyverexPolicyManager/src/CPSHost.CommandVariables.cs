/*
 * Binds stored setting values into a PowerShell runspace as variables, and gives scripts helper
 * methods that pass through to the database manager, the SQL and Oracle filter builders and the DN
 * helpers. The two init methods walk a list of ExtSetVal entries and strip dots from each id. They
 * unwrap XML holder payloads into a plain value, then either set the variable directly through
 * SessionStateProxy or build a Set-Variable script with GetCommandScript and invoke it. Both clear
 * the host's queued commands and error stream before each scripted assignment and again at the
 * end. The other methods decode credentials for forest mappings, keep only group rules in
 * restriction mode, and group scheduled membership work items by member id.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.CrossServiceSearch;
using Cyverex.PolicyManager.Common.Filters.Oracle;
using Cyverex.PolicyManager.Common.Filters.Sql;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Groups;
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.IO;
using System.Security;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Management.Automation.Remoting;
using System.Text.RegularExpressions;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>Initializes Form variables.
        /// </summary>
        /// <param name="psHost">PowerShell host instance.</param>
        /// <param name="pmExt">Cyverex system extensions to use (loaded by 'AddExtension()').</param>
        /// <param name="au">Admin unit to initialize.</param>
        /// <param name="allCmd">All PowerShell commands used by GPE or tools.</param>
        public static void InitAdminUnitFormVariables(PowerShell psHost, List<PmExtension> pmExt, AdminUnitWebQuery au, List<System.Management.Automation.CommandInfo> allCmd)
        {
            // A missing admin unit or an empty GUID id returns before the host is touched.
            if (au == null || au.AdminUnitId == Guid.Empty)
                return;

            // Nothing is applied when both SettingsVals and CustomSettingsVals are empty.
            if ((au.SettingsVals == null || au.SettingsVals.Count == 0) && (au.CustomSettingsVals == null || au.CustomSettingsVals.Count == 0))
                return;

            PolicyManagerWindowsService.GetLog().Trace(String.Format("InitAdminUnitFormVariables>> AdminUnitId: {0}  | {1}", au.AdminUnitId, au.Name));

            // Standard settings are queued before custom ones. When both share a normalized id,
            // the custom value is assigned later and is normally the one left in the runspace.
            List<ExtSetVal> list = new List<ExtSetVal>();

            if (au.SettingsVals != null && au.SettingsVals.Count > 0)
                list.AddRange(au.SettingsVals);

            if (au.CustomSettingsVals != null && au.CustomSettingsVals.Count > 0)
                list.AddRange(au.CustomSettingsVals);

            if (list.Count > 0)
            {
                foreach (ExtSetVal val in list)
                {
                    string id = val.Id;
                    // Removing dots turns an id such as "Form.Sort" into "FormSort". That is the
                    // name the variable gets and the name compared on the next line.
                    id = id.Replace(".", "");
                    object outVal = val.Val;

                    // Selection and sort lists are normalized unless, after trimming, they begin
                    // with '$' or '*', in which case they pass through unchanged.
                    if (id == "FormSelectProperties" || id == "FormSort")
                    {
                        if (!String.IsNullOrWhiteSpace(outVal as String))
                        {
                            if (!((String)outVal).Trim().StartsWith("$") && !((String)outVal).Trim().StartsWith("*"))
                            {
                                // Pieces are split on the class-level _splitChar set, trimmed, and
                                // emptied pieces are dropped. If a comma is among the split
                                // characters, " a , b ,, c" becomes "a,b,c".
                                List<string> propsList = ((String)outVal).Split(CPSHost._splitChar).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                                if (propsList.Count > 0)
                                {
                                    outVal = string.Join(",", propsList);
                                }
                                else
                                {
                                    // Reached only when every piece is empty after trimming, for
                                    // example a string made only of separators. The trimmed
                                    // original is kept.
                                    outVal = ((String)outVal).Trim();
                                }
                            }
                        }
                    }

                    // Records that outVal was extracted from an XML holder. IsEvaluationRequired
                    // combines this with the raw value to choose between script evaluation and
                    // direct assignment.
                    bool genObj = false;

                    if (val.Val != null)
                    {
                        // Both the attributed opening tag and the empty self-closing form are
                        // detected, with case-sensitive ordinal matching on the untrimmed value.
                        if (val.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 ||  val.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1)
                        {
                            try
                            {
                                // Line breaks are stripped before parsing. The text of the first
                                // PsSetValue element becomes the value. On any parse error the
                                // error is logged, outVal keeps its earlier value and genObj stays
                                // false.
                                using (XmlReader xmlReader = XmlReader.Create(new StringReader(val.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                                {
                                    xmlReader.ReadToFollowing("PsSetValue");
                                    xmlReader.MoveToElement();
                                    outVal = xmlReader.ReadElementContentAsString();
                                    genObj = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get ConfitionObjectHolder");
                            }
                        }
                    }

                    if (val.Val != null)
                    {
                        // The generation rule is parsed by GenerationExpresionRule.FromXml. A Tag
                        // containing "Javascript" selects JavaScript output; any other tag selects
                        // PowerShell output.
                        if (val.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || val.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                        {
                            try
                            {
                                using (XmlReader xmlReader = XmlReader.Create(new StringReader(val.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                                {
                                    Common.GenerationExpresion.GenerationExpresionRule gobj = Common.GenerationExpresion.GenerationExpresionRule.FromXml(val.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                    outVal = gobj.GetGenerationExpression(gobj.Tag.Contains("Javascript") ? Common.GenerationExpresion.GeneretionExpressionOutputType.JavaScript : Common.GenerationExpresion.GeneretionExpressionOutputType.Powershell);
                                    // JavaScript output is written back into val.Val, which
                                    // mutates the ExtSetVal held in the admin unit's list, and
                                    // genObj is left unchanged. PowerShell output is instead
                                    // flagged for evaluation through genObj.
                                    if (gobj.Tag.Contains("Javascript"))
                                        val.Val = (string)outVal;
                                    else
                                        genObj = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get ConfitionObjectHolder");
                            }
                        }
                    }

                    if (val.Val != null)
                    {
                        // A group holder is reduced to one attribute value, bound directly. The
                        // continue then skips evaluation for this entry.
                        if (val.Val.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || val.Val.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1)
                        {
                            try
                            {
                                using (XmlReader xmlReader = XmlReader.Create(new StringReader(val.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                                {
                                    xmlReader.ReadToFollowing("GroupObjectHolder");
                                    // The attribute name comes from the class member
                                    // GuardianIdAttribute.
                                    xmlReader.MoveToAttribute(GuardianIdAttribute);
                                    outVal = xmlReader.ReadContentAsString();

                                    psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If reading fails, the entry falls through to the normal path
                                // with outVal as it was before this block.
                                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get GroupObjectHolder");
                            }
                        }
                    }

                    // The decision rests on the raw val.Val, which may have been replaced by
                    // generated JavaScript above, together with genObj.
                    if (IsEvaluationRequired(val.Val, genObj))
                    {
                        try
                        {
                            // Clearing first ensures the generated Set-Variable script runs alone.
                            // It also keeps errors from earlier invocations out of this run.
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();

                            bool needOtgRunspace = false;

                            Common.CmdLetCommand cmd = new Common.CmdLetCommand()
                            {
                                Command = "Set-Variable",
                                CommandType = PsCommandTypeEnum.CmdLet,
                                Parameters = new List<Common.CmdLetParamsInfo>() { new Common.CmdLetParamsInfo() { ParamName = "Name", Value = id }, new Common.CmdLetParamsInfo() { ParamName = "Value", Value = (String)outVal } }
                            };

                            // GetCommandScript turns the Set-Variable description into script
                            // text, using the behavior BehaviorManager assigns to the command.
                            string commandText = GetCommandScript(psHost, cmd, allCmd, pmExt, out needOtgRunspace, BehaviorManager.GetBehavior(cmd));

                            PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", commandText);

                            psHost.AddScript(commandText);
                            // The pipeline result is not read. A failure is logged at trace level
                            // only, and the loop moves on to the next value.
                            psHost.Invoke();
                            psHost.Commands.Clear();
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "InitAdminUnitFormVariables");
                        }
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace("InitAdminUnitFormVariables SetVariable>> SetVariable name:{0}, vals:{1}, typ:{2}", id ?? "", outVal ?? "", outVal != null ? outVal.GetType().ToString() : "");
                        // Direct assignment stores outVal as-is in the runspace session state,
                        // with no script evaluation.
                        psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                    }
                }
            }

            // Leaves the host with no queued commands and an empty error stream for whatever the
            // caller runs next.
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null)
                psHost.Streams.Error.Clear();

            PolicyManagerWindowsService.GetLog().Trace(String.Format("InitAdminUnitFormVariables<< AdminUnitId: {0}  | {1}", au.AdminUnitId, au.Name));
        }

        /// <summary>
        /// Initialize command parameters.
        /// </summary>
        /// <param name="psHost">A PowerShell host instance in which the command is going to be executed.</param>
        /// <param name="pmExt">Cyverex PolicyManager extensions.</param>
        /// <param name="commandDef">Command to initialize.</param>
        /// <param name="commandVars">Command parameters to initialize.</param>
        /// <param name="allCmd">All PowerShell commands to be executed.</param>
        public static void InitCommandVariables(PowerShell psHost, List<PmExtension> pmExt, PoShCommand commandDef, List<ExtSetVal> commandVars, List<System.Management.Automation.CommandInfo> allCmd)
        {
            // Returns silently when there is no command definition or no values.
            if (commandVars == null || commandDef == null)
                return;

            foreach (var v in commandVars)
            {
                // Values are matched to parameter definitions by their original id,
                // case-insensitively and before dots are removed. Values with no matching
                // definition are traced and skipped.
                var param = commandDef.Parameters.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Name, v.Id));
                if (param == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Faild to found parameter definition. {0}", v.Id);
                    continue;
                }

                string id = v.Id;
                id = id.Replace(".", "");
                object outVal = v.Val;

                // Same list normalization as in InitAdminUnitFormVariables: values starting with
                // '$' or '*' are untouched, and otherwise trimmed non-empty pieces are rejoined
                // with commas.
                if (id == "FormSelectProperties" || id == "FormSort")
                {
                    if (!String.IsNullOrWhiteSpace(outVal as String))
                    {
                        if (!((String)outVal).Trim().StartsWith("$") && !((String)outVal).Trim().StartsWith("*"))
                        {
                            List<string> propsList = ((String)outVal).Split(CPSHost._splitChar).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                            if (propsList.Count > 0)
                            {
                                outVal = string.Join(",", propsList);
                            }
                            else
                            {
                                outVal = ((String)outVal).Trim();
                            }
                        }
                    }
                }

                if (v.Val != null)
                {
                    // Credential parameters are recognized by "PSCredential" appearing in the
                    // parameter's Syntax text. A null Syntax counts as not matching.
                    if (param.Syntax?.Contains("PSCredential") ?? false)
                    {
                        // Only an exact UTF-16 XML declaration immediately followed by a
                        // Credentials element, and ending with "/>", is decoded.
                        if (v.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && v.Val.EndsWith("/>"))
                        {
                            try
                            {
                                using (XmlReader xmlReader = XmlReader.Create(new StringReader(v.Val)))
                                {
                                    xmlReader.ReadToFollowing("Credentials");
                                    xmlReader.MoveToAttribute("U");
                                    string user = xmlReader.ReadContentAsString();
                                    xmlReader.MoveToAttribute("P");
                                    // The P attribute is AES-decrypted with the key from
                                    // DbManager.GetEk(), and the U attribute is the user name. The
                                    // plain characters are then copied one by one into a
                                    // SecureString.
                                    string decpwd = DataProtector.DecryptStringAes(xmlReader.ReadContentAsString(), DbManager.GetEk());
                                    var securestr = new SecureString();
                                    foreach (var c in decpwd)
                                    {
                                        securestr.AppendChar(c);
                                    }

                                    outVal = new PSCredential(user, securestr);
                                    // Processing does not stop after this assignment. outVal now
                                    // holds the PSCredential, and the later direct-assignment
                                    // branch sets the same variable again.
                                    psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                                }
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get PSCredential");
                                // A credential that cannot be decoded leaves no variable for this
                                // parameter.
                                continue;
                            }
                        }
                        else if (String.IsNullOrWhiteSpace(v.Val))
                        {
                            // A blank credential value is skipped, so no variable is assigned for
                            // it. A non-blank value in any other format falls through and is
                            // handled like an ordinary value.
                            continue;
                        }
                    }
                }

                // Unlike the admin unit path, group holders are checked before generation rules
                // here. A group holder's continue therefore also bypasses generation and switch
                // handling.
                bool genObj = false;

                if (v.Val != null)
                {
                    if (v.Val.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1)
                    {
                        try
                        {
                            using (XmlReader xmlReader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                xmlReader.ReadToFollowing("PsSetValue");
                                xmlReader.MoveToElement();
                                outVal = xmlReader.ReadElementContentAsString();
                                genObj = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get ConfitionObjectHolder");
                        }
                    }
                }

                if (v.Val != null)
                {
                    if (v.Val.IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1)
                    {
                        try
                        {
                            using (XmlReader xmlReader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                xmlReader.ReadToFollowing("GroupObjectHolder");
                                xmlReader.MoveToAttribute(GuardianIdAttribute);
                                // As in the admin unit path, the variable is bound straight to
                                // the attribute value and later steps are skipped.
                                outVal = xmlReader.ReadContentAsString();
                                psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get GroupObjectHolder");
                        }
                    }
                }

                // Same generation-rule handling as for admin units. JavaScript output replaces
                // v.Val in the caller's list entry; PowerShell output sets genObj.
                if (v.Val != null)
                {
                    if (v.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || v.Val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                    {
                        try
                        {
                            using (XmlReader xmlReader = XmlReader.Create(new StringReader(v.Val.Trim().Replace("\r", "").Replace("\n", ""))))
                            {
                                var gobj = Common.GenerationExpresion.GenerationExpresionRule.FromXml(v.Val.Trim().Replace("\r", "").Replace("\n", ""));
                                outVal = gobj.GetGenerationExpression(gobj.Tag.Contains("Javascript") ? Common.GenerationExpresion.GeneretionExpressionOutputType.JavaScript : Common.GenerationExpresion.GeneretionExpressionOutputType.Powershell);
                                if (gobj.Tag.Contains("Javascript"))
                                    v.Val = (string)outVal;
                                else
                                    genObj = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get ConfitionObjectHolder");
                        }
                    }
                }

                // Switch parameters become a bool that is true only for the text "true" in any
                // letter case. Null, "1" or "yes" all give false. This reads v.Val, which may have
                // been replaced by generated JavaScript above.
                if (param.Syntax?.Contains("SwitchParameter") ?? false)
                {
                    outVal = v.Val != null && String.Compare(v.Val, "true", StringComparison.OrdinalIgnoreCase) == 0 ? true : false;
                    psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                    continue;
                }

                // Same scripted Set-Variable path as for admin units. Failures are traced and the
                // next value is processed.
                if (IsEvaluationRequired(v.Val, genObj))
                {
                    try
                    {
                        psHost.Commands.Clear();
                        if (psHost.Streams.Error != null)
                            psHost.Streams.Error.Clear();

                        bool needOtgRunspace = false;

                        Common.CmdLetCommand cmd = new Common.CmdLetCommand()
                        {
                            Command = "Set-Variable",
                            CommandType = PsCommandTypeEnum.CmdLet,
                            Parameters = new List<Common.CmdLetParamsInfo>() { new Common.CmdLetParamsInfo() { ParamName = "Name", Value = id }, new Common.CmdLetParamsInfo() { ParamName = "Value", Value = (String)outVal } }
                        };

                        string commandText = GetCommandScript(psHost, cmd, allCmd, pmExt, out needOtgRunspace, BehaviorManager.GetBehavior(cmd));

                        PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", commandText);

                        psHost.AddScript(commandText);
                        psHost.Invoke();
                        psHost.Commands.Clear();
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "InitFormVariables");
                    }
                }
                else
                {
                    // The trace line is skipped for credential parameters, so the PSCredential is
                    // not written into the log.
                    if (!(param.Syntax?.Contains("PSCredential") ?? false))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("InitFormVariables SetVariable>> SetVariable name:{0}, vals:{1}, typ:{2}", id ?? "", outVal ?? "", outVal != null ? outVal.GetType().ToString() : "");
                    }
                    psHost.Runspace.SessionStateProxy.SetVariable(id, outVal);
                }
            }

            // Final cleanup matching the admin unit path, so no queued command or stale error
            // outlives this call.
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null)
                psHost.Streams.Error.Clear();
        }

        /// <summary>
        /// Get web auth method
        /// </summary>
        /// <returns>Null on any error.</returns>
        public AuthMethod? GetWebAuthMethod()
        {
            // Returns null when GetWebSettings returns null; otherwise returns the stored auth
            // method.
            return _dbManager.GetWebSettings()?.AuthMethod;
        }

        /// <summary>
        /// Report fatal error, cause stop execution of the default policy/ model item tasks.
        /// </summary>
        /// <param name="error">Fatal error report.</param>
        public void AddFatalError(string error)
        {
            // Does nothing when no fatal-error callback has been assigned to _addFatalError.
            if (_addFatalError != null)
            {
                _addFatalError(error);
            }
        }

        /// <summary>
        /// Convert canonical name to DN.
        /// </summary>
        /// <param name="canonicalName">Canonical name to convert.</param>
        /// <returns>DN or null if fail.</returns>
        public string GetDNFromCanonicalName(string canonicalName)
        {
            // Passes straight through to DNPathHelpers.
            return DNPathHelpers.GetDNFromCanonicalName(canonicalName);
        }

        /// <summary>
        /// Get List<PsForestMappingItem> from xml.
        /// </summary>
        /// <param name="xml">Xml to convert.</param>
        /// <returns>List<PsForestMappingItem>, null on any error.</returns>
        public List<PsForestMappingItem> GetCrossServiceForestMappingFromXml(string xml)
        {
            // The result is never null. Blank XML gives an empty list, and if parsing throws, the
            // items added before the failure are returned.
            List<PsForestMappingItem> res_list = new List<PsForestMappingItem>();

            if (!string.IsNullOrWhiteSpace(xml))
            {
                try
                {
                    Common.CrossServiceSearch.ForestMappingItemList list = Common.CrossServiceSearch.ForestMappingItemList.FromXml(xml);
                    if (list?.Items != null)
                    {
                        foreach (Common.CrossServiceSearch.ForestMappingItem fi in list.Items)
                        {
                            PsForestMappingItem ri = new PsForestMappingItem()
                            {
                                Forest = fi.Forest,
                                GC = fi.GC,
                                WebPortalUrl = fi.WebPortalUrl,
                                WebQueryId = fi.WebQueryId
                            };

                            // Credentials use the same UTF-16 Credentials XML and AES decryption
                            // as command parameters. An item whose credentials are missing, in
                            // another format or fail to decode is still added, with Credentials
                            // left unset by this method.
                            if (!string.IsNullOrWhiteSpace(fi.Credentials))
                            {
                                if (fi.Credentials.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && fi.Credentials.EndsWith("/>"))
                                {
                                    try
                                    {
                                        using (XmlReader xmlReader = XmlReader.Create(new StringReader(fi.Credentials)))
                                        {
                                            xmlReader.ReadToFollowing("Credentials");
                                            xmlReader.MoveToAttribute("U");
                                            string user = xmlReader.ReadContentAsString();
                                            xmlReader.MoveToAttribute("P");
                                            string decpwd = DataProtector.DecryptStringAes(xmlReader.ReadContentAsString(), DbManager.GetEk());
                                            var securestr = new SecureString();
                                            foreach (var c in decpwd)
                                            {
                                                securestr.AppendChar(c);
                                            }
                                            ri.Credentials = new PSCredential(user, securestr);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        PolicyManagerWindowsService.GetLog().Error(ex, "Failed to get PSCredential. Forest: {0}", fi.Forest);
                                    }
                                }
                            }

                            res_list.Add(ri);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Error(ex, "GetCrossServiceForestMappingFromXml failed.");
                }
            }

            return res_list;
        }

        /// <summary>
        /// Tokenize PowerShell filter (ScriptBlock) to the set of SqlFilterTokens.<br/>
        /// Only Left -eq/-ne/-like/-notlike expressions are alllowed.
        /// </summary>
        /// <param name="sb"></param>
        /// <returns>Set of SqlFilterToken.</returns>
        /// <exception cref="ArgumentNullException">sb==null</exception>
        /// <exception cref="ArgumentException">Illegal format or non suported operation found. Msg contains token position/error details.</exception>
        public IEnumerable<SqlFilterToken> TokenizeSqlFilter(ScriptBlock sb)
        {
            // Validation and exceptions come from SqlFilterParseHelper.
            return SqlFilterParseHelper.TokenizeFilter(sb);
        }

        /// <summary>
        /// Convert tokens list to the Sql Where clause.
        /// </summary>
        /// <param name="tokens">Tokens list.</param>
        /// <returns>Where clause.</returns>
        /// <exception cref="ArgumentNullException">tokens==null.</exception>
        /// <exception cref="ArgumentException">Illegal format or non suported operation found. Msg contains token position/error details.</exception>
        public string ConvertToSqlWhereClause(IEnumerable<SqlFilterToken> tokens)
        {
            // Builds the SQL Server form of the where clause from tokens, normally produced by
            // TokenizeSqlFilter.
            return SqlExpressionBuilder.BuildSql(tokens);
        }

        /// <summary>
        /// Convert tokens list to the Oracle SQL Where clause.
        /// </summary>
        /// <param name="tokens">Tokens list.</param>
        /// <returns>Where clause.</returns>
        /// <exception cref="ArgumentNullException">tokens==null.</exception>
        /// <exception cref="ArgumentException">Illegal format or non suported operation found. Msg contains token position/error details.</exception>
        public string ConvertToOracleWhereClause(IEnumerable<SqlFilterToken> tokens)
        {
            PolicyManagerWindowsService.GetLog().Trace("ConvertToOracleWhereClause>>");
            // Same token input as ConvertToSqlWhereClause, rendered by the Oracle builder;
            // exceptions propagate after the entry trace.
            string res = OracleExpressionBuilder.BuildSql(tokens);

            PolicyManagerWindowsService.GetLog().Trace("ConvertToOracleWhereClause<<");
            return res;
        }

        /// <summary>
        /// Search for Atributes from Virtual Attribute Table.
        /// </summary>
        /// <param name="attributeNames">List of the attribute names to search.</param>
        /// <param name="targetSystem">Target system to search. Null for all systems.<br/>
        /// Because in most cases the virtual attribute will be used in the scripts running on the UxPolicyServer system,
        /// <br/>and for some other tasks will be used from the targest system,
        /// <br/>this parameter has interpretation logic:<br/>
        /// - If a target system is set, the vitual attributes will be filtered only by the 'Attribute' name and the results checked against the 'TargetSystem'
        /// <br/>- If a target system is not set, all strings would be returned.
        /// </param>
        /// <returns>Key - attribute name</returns>
        /// <exception cref="System.ArgumentNullException"/>
        public Dictionary<string, List<VaData>> SearchForPresentVirtualAttributes(string[] attributeNames, VaSystemEnum? targetSystem)
        {
            PolicyManagerWindowsService.GetLog().Trace("SearchForPresentVirtualAttributes>>");

            // The argument check runs after the entry trace, so a null argument logs only the
            // entry line before throwing.
            if (attributeNames == null)
            {
                throw new ArgumentNullException(nameof(attributeNames));
            }

            // A null targetSystem is passed through unchanged and means all systems, as described
            // above.
            var res = _dbManager.SearchForPresentVirtualAttributes(attributeNames, targetSystem);

            PolicyManagerWindowsService.GetLog().Trace("SearchForPresentVirtualAttributes<<");

            return res;
        }

        /// <summary>
        /// Stores the managed tenant name through the database manager, passing the name as given
        /// with no validation here.
        /// </summary>
        public void UpdateManagedTenantDomain(string tenantName)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateManagedTenantDomain>>");

            _dbManager.UpdateManagedTenant(tenantName);

            PolicyManagerWindowsService.GetLog().Trace("UpdateManagedTenantDomain<<");
        }

        /// <summary>
        /// Returns whatever tenant name the database manager holds, bracketed by trace lines.
        /// </summary>
        public string GetManagedTenant()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetManagedTenant>>");

            var res = _dbManager.GetManagedTenant();

            PolicyManagerWindowsService.GetLog().Trace("GetManagedTenant<<");
            return res;
        }

        /// <summary>
        /// Get restriction group rule.
        /// </summary>
        /// <param name="id">Group object id to search</param>
        /// <returns>Null if not found</returns>
        public PSGroupPolicyRule GetRestrictionGroupObject(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictionGroupObject<<");

            // A non-GUID id throws ArgumentException, whose message is the parameter name.
            if (!Guid.TryParse(id, out Guid gid))
            {
                throw new ArgumentException(nameof(id));
            }

            // The "as" cast makes objects of other rule types come back as null, indistinguishable
            // from not found.
            PSGroupPolicyRule res = _dbManager.GetGroupObjectRepl(gid) as PSGroupPolicyRule;

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictionGroupObject>>");

            // Rules not in restriction mode are also reported as null.
            if (res?.RestrictionRuleMode == true)
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// Get batch of restriction group rules and filter ones, that could be used to manage restrictions.
        /// </summary>
        /// <param name="ids">Group object id's to search</param>
        /// <returns>List of group rules.</returns>
        public List<PSGroupPolicyRule> GetRestrictionGroupObjectsBatch(string[] ids)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictionGroupObjectsBatch<<");

            List<Guid> idList = new List<Guid>();
            // One unparseable id aborts the whole batch before the database is queried.
            foreach (string id in ids)
            {
                if (!Guid.TryParse(id, out Guid gid))
                {
                    throw new ArgumentException(nameof(id));
                }
                idList.Add(gid);
            }

            // The batch returns serialized rules as XML strings; a null result becomes an empty
            // list.
            IEnumerable<string> res = _dbManager.GetGroupObjectsBatchRepl(idList);

            if (res == null)
            {
                return new List<PSGroupPolicyRule>(); 
            }

            List<PSGroupPolicyRule> filteredResult = new List<PSGroupPolicyRule>();

            foreach (string data in res)
            {
                // Each string is deserialized. Only group rules in restriction mode are kept, in
                // the order the database returned them.
                if (PolicyRule.FromXml(data) is PSGroupPolicyRule rgrule && rgrule.RestrictionRuleMode)
                {
                    filteredResult.Add(rgrule);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictionGroupObjectsBatch>>");

            return filteredResult;
        }

        /// <summary>
        /// Get all group rules that could be used to manage restriction.
        /// </summary>
        /// <returns>Non null enumerable of group rules.</returns>
        public IEnumerable<object> GetRestrictedGroups()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetRestrictedGroups<<");

            List<PolicyRule> filteredResult = new List<PolicyRule>();

            // The result is enumerated without a null check. OfType drops every object that is not
            // a PSGroupPolicyRule.
            var res = _dbManager.GetGroupsObj();

            foreach (PSGroupPolicyRule grule in res.OfType<PSGroupPolicyRule>())
            {
                if (grule.RestrictionRuleMode)
                {
                    filteredResult.Add(grule);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictedGroups>>");
            return filteredResult;
        }

        /// <summary>
        /// Find Time Group Member work items for group object.
        /// </summary>
        /// <param name="groupId">Group Object Id in IForefont scope.</param>
        /// <param name="restrictedGroupId">Group Object Id defining restriction.</param>
        /// <returns></returns>
        public Dictionary<string, List<AdvPv>> GetTgmMembersForGroup(Guid restrictedGroupId, string groupId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetTgmMembersForGroup<<");

            // Keyed by member id with case-insensitive comparison, so ids differing only in letter
            // case share one list.
            Dictionary<string, List<AdvPv>> res = new Dictionary<string, List<AdvPv>>(StringComparer.OrdinalIgnoreCase);

            // Only scheduled work items are fetched. The filter is the integer values joined with
            // commas, so this single state gives just its number.
            WorkItemStateEnum[] wis = new WorkItemStateEnum[] { WorkItemStateEnum.ObjectScheduled };

            // Limit is int.MaxValue so all matches are returned. The target group id is passed
            // through RgUtils.PrepareIdForSearch before use.
            WorkItemSearchQuery q = new WorkItemSearchQuery()
            {
                Search = restrictedGroupId.ToString(),
                ByRestrictedRule = true,
                StateFilter = String.Join(",", wis.Select(wi => $"{(int)wi}")),
                TargetObjectSearch = Groups.RgUtils.PrepareIdForSearch(groupId),
                Limit = int.MaxValue
            };

            var wi_list = _dbManager.GetWorkItems(q);

            foreach (var wi in wi_list)
            {
                // Work items with no schedule text, no date, an operation other than add or remove
                // member, or no member are traced and skipped.
                if (String.IsNullOrWhiteSpace(wi.ScheduledOperation))
                {
                    PolicyManagerWindowsService.GetLog().Trace("No scheduled information in work item: '{0}'", wi.Id);
                    continue;
                }

                ScheduleOperationInfo scheduleOperation = wi.GetScheduledOperation();

                // A null parsed schedule is skipped without a trace line.
                if (scheduleOperation == null)
                    continue;

                if (scheduleOperation.Date == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("No date information in work item: '{0}' ScheduledOperation: '{1}'", wi.Id, wi.ScheduledOperation);
                    continue;
                }

                if (scheduleOperation.Type != ScheduledOperationType.AddMember && scheduleOperation.Type != ScheduledOperationType.RemoveMember)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Not supported operation type. Work item: '{0}' ScheduledOperation: '{1}'", wi.Id, wi.ScheduledOperation);
                    continue;
                }

                if (scheduleOperation.Member == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("No member information: '{0}' ScheduledOperation: '{1}'", wi.Id, wi.ScheduledOperation);
                    continue;
                }

                List<AdvPv> plist;

                if (!res.TryGetValue(scheduleOperation.Member.id, out plist))
                {
                    res[scheduleOperation.Member.id] = plist = new List<AdvPv>();
                }

                // Each entry pairs the operation type with its date written by XmlConvert in UTC
                // mode, so local times are converted and the text ends with "Z".
                AdvPv pv = new AdvPv()
                {
                    Name = scheduleOperation.Type,
                    Value = XmlConvert.ToString(scheduleOperation.Date.Value, XmlDateTimeSerializationMode.Utc)
                };

                // A member scheduled by several work items gets one entry per item, in the order
                // the work items were returned.
                plist.Add(pv);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetTgmMembersForGroup>>");
            return res;
        }
    }
}
