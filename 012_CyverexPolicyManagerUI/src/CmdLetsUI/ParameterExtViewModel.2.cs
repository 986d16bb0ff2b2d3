/*
 * Implements the picker button of a parameter view model. It first resolves a picker source
 * description, then builds a list of candidate property names, then opens one of four picker
 * dialogs and writes the result back into the parameter. The source is looked up in order: by
 * parameter name, by extension text, by a regex match of the current line against
 * module-registered actions, by a prompt for certain cmdlet names, and finally from fixed defaults
 * chosen by rule id, module type and parameter name. Candidates come from a limit parameter, the
 * existing properties and selproperties fields, and property lists registered on the base rule;
 * several steps change those shared lists in place. Three picker types prepare the initial value
 * on a background task and show their dialog in a continuation on the UI context, while the
 * default path shows its dialog synchronously and, in variable-provision mode, turns the selection
 * into a $FoundObject expression.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using Newtonsoft.Json;
using Cyverex.CommonUI.Controls;
using Cyverex.PolicyManager.ViewModel.Validation;
using Cyverex.Output;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.CommonUI;
using Cyverex.PolicyManagerUI.PickerControls;
using System.Text;
using Cyverex.PolicyManagerUI.View;
using Microsoft.Win32;
using Ionic.Zip;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyverex.PolicyManagerUI.View.MultiValueControls;
using Cyverex.PolicyManagerUI.AvalonExt;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Parameter definion
    /// </summary>
    public partial class ParameterExtViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Button click for picker values      
        /// </summary>
        public void RetrieveProperties()
        {
            // The first lookup is keyed by the parameter name. A hit skips the whole fallback
            // block below, including the module defaults and the additions from enabled PowerShell
            // modules.
            var pp = Cyverex.PolicyManager.Common.Misc.PropertyPickerInfo.GetPickerInfoByParamName(ParamName);

            if (pp == null)
            {
                // Reached only when the parameter name has no registered picker.
                pp = PropertyPickerInfo.GetPickerInfoByExtExpression(EditBoxExtString); // try to match by dll+class+method

                if (pp == null)
                {
                    // try to match by signature to create new                  

                    if (!string.IsNullOrWhiteSpace(EditBoxExtString))
                    {                       
                        // Takes the section of FullEditBoxText at LineNumber. This text feeds both
                        // the regex match and the cmdlet-name checks further down, and those
                        // checks run even when the regex does not match.
                        var matchText = PolicyBase.GetTextSectionByLNetNumber(FullEditBoxText, LineNumber);

                        // The regex supplies named groups dll, class and method, which are
                        // compared with each registered action.
                        var m = RegexFactory.RxMatchNETExtension.Match(matchText);

                        if (m.Success) // matched $ext expression?
                        {
                            var gdll = m.Groups["dll"].Value;
                            var gclass = m.Groups["class"].Value;
                            var gmethod = m.Groups["method"].Value;

                            // Walks the loaded modules, checking custom actions before
                            // data-picking actions. The first entry whose assembly, type and
                            // method all equal the groups, ignoring case, becomes the source, so
                            // an earlier module wins over a later one.
                            foreach (var x in RootNode.GetModulesInformation())
                            {
                                var eextensions = x.CustomActions;

                                if (eextensions != null)
                                {
                                    foreach (var pExt in eextensions)
                                    {
                                        if (string.Equals(pExt.ExecutableAssembly, gdll, StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(pExt.ExecutableType, gclass, StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(pExt.ExecutableMethod, gmethod, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Builds a source that names the action's assembly
                                            // under the module's binaries path and the type name
                                            // Type_Method. OutputProperties keeps only the part
                                            // before each ~ of the comma-separated list, e.g.
                                            // "Name~x,Mail" gives Name and Mail.
                                            pp = new PropertyPickerInfo
                                            {
                                                DllPath = x.BinariesPath + pExt.ExecutableAssembly,
                                                TypeNames = new List<string> { $"{pExt.ExecutableType}_{pExt.ExecutableMethod}" },
                                                SourceType = PropertyPickerInfoType.DLLClass_Method_Return_Prop,
                                                OutputProperties = pExt.OutputProperties
                                                    .Split(new char[] { ',' }).ToList().Select(s => s.Split(new char[] { '~' })[0]).ToList()
                                            };

                                            // This break only leaves the inner loop; the check
                                            // after the loop stops the module loop as well.
                                            break;
                                        }
                                    }
                                }

                                // Once a custom action matched, the data-picking actions of this
                                // module and all later modules are skipped.
                                if (pp != null) break;

                                // Data-picking actions are matched with the same three-way
                                // comparison and produce a source of the same shape.
                                eextensions = x.DataPickingActions;

                                if (eextensions != null)
                                {
                                    foreach (var pExt in eextensions)
                                    {
                                        if (string.Equals(pExt.ExecutableAssembly, gdll, StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(pExt.ExecutableType, gclass, StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(pExt.ExecutableMethod, gmethod, StringComparison.OrdinalIgnoreCase))
                                        {
                                            pp = new PropertyPickerInfo
                                            {
                                                DllPath = x.BinariesPath + pExt.ExecutableAssembly,
                                                TypeNames = new List<string> { $"{pExt.ExecutableType}_{pExt.ExecutableMethod}" },
                                                SourceType = PropertyPickerInfoType.DLLClass_Method_Return_Prop,
                                                OutputProperties = pExt.OutputProperties
                                                    .Split(new char[] { ',' }).ToList().Select(s => s.Split(new char[] { '~' })[0]).ToList()
                                            };

                                            break;
                                        }
                                    }
                                }

                                if (pp != null) break;
                            }
                        }

                         // No registered action matched, so the line is checked for known picker
                         // cmdlet names, and a match prompts for a custom class name. The
                         // distribution-group name does not contain the plain group name as a
                         // substring, so each branch is reached only by its own cmdlet.
                         if (pp == null) 
                        {
                            if (matchText.Contains("Get-ADObjectPropertyPickerEx") || matchText.Contains("Get-ADMultipleObjectPropertyPickerEx"))
                            {
                                // The prompt says sID is added automatically. An empty or
                                // whitespace answer ends the handler at once without opening any
                                // picker.
                                string sz = Cyverex.PolicyManagerUI.Dialogs.RequestClassName("", "Provide your custom class name (sID param is added automaticaly, you can add more params after it separated by ,)");

                                if (string.IsNullOrWhiteSpace(sz)) return;

                                // The source carries the entered name as its only type name and a
                                // fixed DllPath marker instead of an assembly path. Its source
                                // type sets it apart from the group and distribution-group
                                // variants below.
                                pp = new PropertyPickerInfo
                                {
                                    DllPath = "PowerShell>>>",

                                    TypeNames = new List<string> { $"{sz}" },
                                    SourceType = PropertyPickerInfoType.PowerShellCustomCmdLet
                                };
                            } else if (matchText.Contains("Get-ADGroupMembershipPickerListEx") )
                            {
                                // The group variant differs only in its prompt, which mentions
                                // sGroup and bNested, and in its source type.
                                string sz = Cyverex.PolicyManagerUI.Dialogs.RequestClassName("", "Provide your custom class name (sGroup and bNested params is added automaticaly, you can add more params after it separated by ,)");

                                if (string.IsNullOrWhiteSpace(sz)) return;

                                pp = new PropertyPickerInfo
                                {
                                    DllPath = "PowerShell>>>",

                                    TypeNames = new List<string> { $"{sz}" },
                                    SourceType = PropertyPickerInfoType.PowerShellCustomCmdLetGroups
                                };
                            }
                            else if (matchText.Contains("Get-ADDistributionGroupMembershipPickerListEx"))
                            {
                                // The distribution-group variant, with sDistributionGroup and
                                // bNested named in the prompt.
                                string sz = Cyverex.PolicyManagerUI.Dialogs.RequestClassName("", "Provide your custom class name (sDistributionGroup and bNested params is added automaticaly, you can add more params after it separated by ,)");

                                if (string.IsNullOrWhiteSpace(sz)) return;

                                pp = new PropertyPickerInfo
                                {
                                    DllPath = "PowerShell>>>",

                                    TypeNames = new List<string> { $"{sz}" },
                                    SourceType = PropertyPickerInfoType.PowerShellCustomCmdLetDistributionGroups
                                };
                            }
                           
                        }
                    }
                }

                // Still no source, so a fixed default is chosen here, unless the user wrote an
                // extension text that could not be resolved.
                if (pp == null)
                {
                    // Unresolved extension text is reported and ends the handler when the toggle
                    // is disabled or the formula checkbox is checked. With the toggle enabled and
                    // formula unchecked, it falls through to the defaults.
                    if (!string.IsNullOrWhiteSpace(EditBoxExtString) && (fToggleEnabled == false || chkFormula.IsChecked == true))
                    {
                        MessageBox.Show("This extension is not supported by property picker. Please use extension value with supported extension signature (dll, class, method and its signature properties)!", "Property Picker");
                        return;
                    }

                    // Every default below indexes GetModulesInformation()[0], so with no modules
                    // loaded nothing can be built and the handler returns.
                    if (RootNode.GetModulesInformation().Count == 0) return;


                    // With the toggle enabled, the default is picked by base rule id first and
                    // then by the module type of the tree root.
                    if (fToggleEnabled)
                    {
                        // Both password policy rules use the password policy list method from the
                        // system provider assembly of the first module.
                        if ((baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.PasswordPolicyRuleId) || (baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.PasswordFineGrainedPolicyRuleId))
                        {
                            pp = new PropertyPickerInfo
                            {
                                DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.SystemUI.PowerShellProvider.dll",
                                TypeNames = new List<string> { "GetPasswordPolicyList_GetPasswordPolicyList" },
                                SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined
                            };
                        }
                        else
                        {                            
                            // The SQL and Oracle database update rules use a PowerShell cmdlet
                            // source that lists AD user properties.
                            if (baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateSQLDatabaseRuleId || baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateOracleDatabaseRuleId)
                            {
                                pp = new PropertyPickerInfo
                                {
                                    DllPath = "PowerShell",
                                    TypeNames = new List<string> { "GetADUserProperties" },
                                    SourceType = PropertyPickerInfoType.PowerShellCmdLet                                   
                                };
                            }
                            else if (RootNode.GetTreeRoot().ModuleType == PMModuleType.SystemModule || false)
                            {
                                pp = new PropertyPickerInfo
                                {
                                    DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.SystemUI.PowerShellProvider.dll",
                                    TypeNames = new List<string> { "GetADUserProperties_GetADUserProperties" },
                                    SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined
                                };
                            } else if (RootNode.GetTreeRoot().ModuleType == PMModuleType.HrModule || false)
                            {
                                // In the HR module, the three mapping and column picker types read
                                // repository columns; any other type uses the
                                // ProvisionGetProperties cmdlet source.
                                if (this.type == "WebColumnPropertiesPicker" ||
                                    this.type == "AttrMappingPropertiesPicker" ||
                                    this.type == "AttrMappingPropertiesPicker2"
                                    )
                                {
                                    pp = new PropertyPickerInfo
                                    {
                                        DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.HrUI.PowerShellProvider.dll",
                                        TypeNames = new List<string> { "GetRepoColumns_GetRepoColumns" },
                                        SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined
                                    };
                                }
                                else
                                {
                                    pp = new PropertyPickerInfo
                                    {
                                        DllPath = "PowerShell",
                                        TypeNames = new List<string> { "ProvisionGetProperties" },
                                        SourceType = PropertyPickerInfoType.PowerShellCmdLetExGetPickerProps
                                    };
                                }
                            }
                            else
                            {
                                // Any other module type has no default for the toggle path, so no
                                // picker opens.
                                return;
                            }
                        }

                        // The wait cursor is set only on the toggle path, and the check after this
                        // branch clears it again.
                        Mouse.OverrideCursor = Cursors.Wait;
                    }
                    else
                    {
                        // With the toggle disabled, the default depends on the module type and,
                        // for HR, Dynamics and Teams, on the parameter name. Other module types
                        // leave pp null.
                        if (RootNode.GetTreeRoot().ModuleType == PMModuleType.SystemModule)
                        {
                            pp = new PropertyPickerInfo();
                            pp.DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.SystemUI.PowerShellProvider.dll";
                            pp.TypeNames = new List<string> { "GetADUserProperties_GetADUserProperties" };
                            pp.SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined;
                        } else if (RootNode.GetTreeRoot().ModuleType == PMModuleType.HrModule)
                        {                            
                            pp = new PropertyPickerInfo();                                                        

                            // QueryCondition gets the OU list; every other HR parameter gets the
                            // repository columns.
                            if (string.Equals(ParamName, "QueryCondition", StringComparison.OrdinalIgnoreCase))
                            {
                                pp.DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.HrUI.PowerShellProvider.dll";
                                pp.TypeNames = new List<string> { "GetOUs_GetOUs" };
                                pp.SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined;
                                // ExtraStringParam holds a comma-prefixed quoted argument,
                                // "OUFormat", kept with the source for the OU query.
                                pp.ExtraStringParam = ",\"OUFormat\"";
                            }
                            else
                            {
                                pp.DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.HrUI.PowerShellProvider.dll";
                                pp.TypeNames = new List<string> { "GetRepoColumns_GetRepoColumns" };
                                pp.SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined;

                            }

                        }  else if (RootNode.GetTreeRoot().ModuleType == PMModuleType.DynamicsModule)
                        {
                            pp = new PropertyPickerInfo();

                            // DynamicsSearchQuery reuses the OU query from the system provider;
                            // other Dynamics parameters get entity columns from the Dynamics
                            // provider.
                            if (string.Equals(ParamName, "DynamicsSearchQuery", StringComparison.OrdinalIgnoreCase))
                            {
                                pp.DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.SystemUI.PowerShellProvider.dll";
                                pp.TypeNames = new List<string> { "GetOUs_GetOUs" };
                                pp.SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined;
                                // Same OU argument as the HR case plus a second quoted argument,
                                // an objectClass filter with two alternatives joined by |.
                                pp.ExtraStringParam = ",\"OUFormat\",\"objectClass=organizationalUnit|objectClass=dynamicObject\"";
                            }
                            else
                            {
                                pp.DllPath = RootNode.GetModulesInformation()[0].BinariesPath + "Cyverex.DynamicsUI.PowerShellProvider.dll";
                                pp.TypeNames = new List<string> { "GetDynamicsEntityColumns_GetDynamicsEntityColumns" };
                                pp.SourceType = PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined;

                            }
                        }
                        else if (RootNode.GetTreeRoot().ModuleType == PMModuleType.TeamsModule) // Teams
                        {
                            // For a Teams parameter outside the five names below, pp stays an
                            // empty PropertyPickerInfo rather than null.
                            pp = new PropertyPickerInfo();

                            // Each Teams parameter is matched case-insensitively, including its
                            // trailing $. Each one gets a GraphUsersTeams source with two
                            // templates: a full graphqry path that places the team segment by a
                            // %s, and the bare $select/$filter part. Each %s is a positional
                            // placeholder.
                            if (string.Equals(ParamName, "TeamPickOwner$", StringComparison.OrdinalIgnoreCase))
                            {
                                pp.SourceType = PropertyPickerInfoType.GraphUsersTeams;
                                pp.TypeNames = new List<string> { 
                                                        "graphqry://beta/teams/%s/owners?$select=displayName,accountEnabled,userPrincipalName&$filter=startswith(displayName,'%s') or startswith(userPrincipalName,'%s')",
                                                        "$select=displayName,accountEnabled,userPrincipalName&$filter=startswith(displayName,'%s') or startswith(userPrincipalName,'%s')"
                                                 };
                            }
                            else if (string.Equals(ParamName, "TeamPickExtMember$", StringComparison.OrdinalIgnoreCase))
                            {
                                pp.SourceType = PropertyPickerInfoType.GraphUsersTeams;
                                // The external-member filter keeps entries without a
                                // userPrincipalName, or those whose name does not end with one
                                // placeholder value, have a display name and match by prefix.
                                pp.TypeNames = new List<string> { 
                                                        "graphqry://beta/teams/%s/members?$select=displayName,accountEnabled,userPrincipalName&$filter=userPrincipalName eq null or (NOT endsWith(userPrincipalName,'%s')) and (NOT displayName eq null) and (startswith(displayName,'%s') or startswith(userPrincipalName,'%s'))",
                                                        "$select=displayName,accountEnabled,userPrincipalName&$filter=userPrincipalName eq null or (NOT endsWith(userPrincipalName,'%s')) and (NOT displayName eq null) and (startswith(displayName,'%s') or startswith(userPrincipalName,'%s'))"
                                                 };
                            }
                            else if (string.Equals(ParamName, "TeamPickTeammate$", StringComparison.OrdinalIgnoreCase)) 
                            {
                                pp.SourceType = PropertyPickerInfoType.GraphUsersTeams;
                                // The teammate filter only drops entries with no display name
                                // before the prefix match.
                                pp.TypeNames = new List<string> { 
                                                        "graphqry://beta/teams/%s/members?$select=displayName,accountEnabled,userPrincipalName&$filter=NOT displayName eq null and (startswith(displayName,'%s') or startswith(userPrincipalName,'%s'))",
                                                        "$select=displayName,accountEnabled,userPrincipalName&$filter=NOT displayName eq null and (startswith(displayName,'%s') or startswith(userPrincipalName,'%s'))"
                                                 };
                            }
                            else if (string.Equals(ParamName, "TeamPickGuest$", StringComparison.OrdinalIgnoreCase))
                            {                                
                                pp.SourceType = PropertyPickerInfoType.GraphUsersTeams;
                                // The guest filter requires userPrincipalName both to start with
                                // one placeholder and to end with another.
                                pp.TypeNames = new List<string> { 
                                                        "graphqry://beta/teams/%s/members?$select=displayName,accountEnabled,userPrincipalName&$filter=(startswith(userPrincipalName,'%s') and endsWith(userPrincipalName,'%s'))",
                                                        "$select=displayName,accountEnabled,userPrincipalName&$filter=(startswith(userPrincipalName,'%s') and endsWith(userPrincipalName,'%s'))"
                                                };
                            }
                            else if (string.Equals(ParamName, "TeamPickInvitedUser$", StringComparison.OrdinalIgnoreCase))
                            {
                                pp.SourceType = PropertyPickerInfoType.GraphUsersTeams;
                                // Invited users come from an enum source with a single type name
                                // instead of a query.
                                pp.TypeNames =new List<string> { "enum://microsoft.directoryServices.inviteUserState" };
                            }
                        }                                       
                    }
                }

                // Clears the cursor only when it is the wait cursor, leaving any other override
                // untouched.
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }

                // No source at this point means the picker is not shown.
                if (pp == null) return;

                // Each enabled PowerShell module
                // adds only its first command's type name to the candidate sources.
                if (RootNode.PowerShellModulesEnabledList.Count > 0)
                {
                    // pp2 is a scratch object filled per module; only its first type name is
                    // copied into pp, so the DllPath set on pp2 never reaches pp.
                    foreach (var ps in RootNode.PowerShellModulesEnabledList)
                    {
                        var pp2 = new PropertyPickerInfo();

                         RootNode.FillPSCommandProperties(ps, pp2);


                        if (pp2.TypeNames != null && pp2.TypeNames.Count > 0)
                        {
                            pp2.DllPath = "PowerShell";

                            // Sources built without TypeNames, such as the empty Teams one, get a
                            // list here before the append.
                            if (pp.TypeNames == null)
                            {
                                pp.TypeNames = new List<string>();
                            }

                            pp.TypeNames.Add(pp2.TypeNames[0]);
                        }

                        // For the web column picker the list is cleared after each module, so with
                        // that type pp ends up with no type names once any module is enabled.
                        if (this.type == "WebColumnPropertiesPicker")
                        {
                            pp.TypeNames.Clear();
                        }
                    }
                }
            }

            // The busy flags on the owning rule and the extension settings are reset on every path
            // that reaches here, including a hit in the first lookup. The cursor is reset only
            // when there is no extension settings object.
            if (RefRule != null)
            {
                RefRule.IsBusy = false;
            }

            if (RefExtSettings != null)
            {
                RefExtSettings.IsBusy = false;
            }
            else
            {
                Mouse.OverrideCursor = null;
            }

            // custom props limitation via $var or property init value

            string limitName;

            // LimitParamName names another parameter whose value restricts the candidates. If that
            // value starts with $, it is replaced by the mapSettings entry for the name without
            // the $, e.g. "$Props" is looked up as "Props" and kept unchanged when the key is
            // absent.
            if (!string.IsNullOrWhiteSpace(pp.LimitParamName))
            {
                limitName = GetParamValueIfExist(pp.LimitParamName);

                if (!string.IsNullOrWhiteSpace(limitName) && limitName.StartsWith("$"))
                {
                    var limit2 = limitName.Remove(0, 1);

                    if (mapSettings.ContainsKey(limit2))
                    {
                        limitName = mapSettings[limit2];
                    }
                }

                // A limit containing * means no restriction. Otherwise properties is replaced by
                // the comma-separated names with ~ suffixes dropped, trimmed and empties removed,
                // e.g. "Name~a, Mail,," gives Name and Mail.
                if (!string.IsNullOrWhiteSpace(limitName) && !limitName.Contains("*"))
                {
                    properties = limitName.Split(new char[] { ',' }).Select(s => s.Split(new char[] {'~'})[0].Trim()).Where(s => s != "*" && s.Length > 0).ToList();
                }
            }

            // do fallback for previous param assignment, if no property set????
            if (!properties.Any() && !bVarProvision)
            {
                // With no candidates outside variable-provision mode, the previous selection
                // becomes the candidate list; if that is empty too, no dialog opens. At that point
                // both fields refer to the same list until the filters below give each a new one.
                if (selproperties.Any())
                {
                    properties = selproperties;
                }
                else
                {
                    return;
                }
            }
                      
            // Both lists are replaced by new lists without blank entries. The steps after this add
            // to and remove from these lists in place.
            properties = properties.Where(s=>!string.IsNullOrWhiteSpace(s)).ToList();
            selproperties = selproperties.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            

            // special - add custom properties registered to actions (AD, flags, canmove etc)                        
                if (!bVarProvision && !sqlColumnPicker && !sqldbPicker && !sqltablePicker)
                { 
                    // Outside variable-provision mode and the SQL column, database and table
                    // pickers, previously selected names missing from the candidates are appended,
                    // compared case-insensitively, so the saved selection can be shown as
                    // selected.
                    foreach (var prop in selproperties)
                    {
                        if (!properties.Contains(prop, StringComparer.OrdinalIgnoreCase))
                        {
                            properties.Add(prop);
                        }
                    }
                }

            //  special check for output vars - compiled values from current policy file content of rule Book types
            if (baseRule != Guid.Empty && RefRule != null)
            {                               
                // With a base rule and an owning rule, the first module whose business rules
                // contain baseRule adds names from $QueryProps if QueryVarVals has entries, else
                // from $ActionProps, else from $OutputProps. A module whose rule has all three
                // lists empty lets the search continue to the next module.
                foreach (var x in RootNode.GetModulesInformation())
                {

                    if (x.BusinessRules != null)
                    {
                        var psQueryPolicyRule = x.BusinessRules.Find(z => z.RuleId == baseRule);

                        if (psQueryPolicyRule != null)
                        {
                            if (psQueryPolicyRule.QueryVarVals != null && psQueryPolicyRule.QueryVarVals.Any())
                            {
                                // The Var name is compared case-sensitively, while the names it
                                // adds are checked for duplicates case-insensitively.
                                ExtSetVal extSetVal = psQueryPolicyRule.QueryVarVals.Find(z => string.Equals(z.Var, "$QueryProps"));

                                if (extSetVal != null && !string.IsNullOrWhiteSpace(extSetVal.Val))
                                {
                                    // Values are split on commas, trimmed, and stripped of * and
                                    // empty items, e.g. " A, *,B" adds A and B when they are not
                                    // already present.
                                    foreach (var prop in extSetVal.Val.Split(new char[] { ',' }).Select(s => s.Trim())
                                        .Where(s => s != "*" && s.Length > 0).ToList())
                                    {
                                        if (!properties.Contains(prop, StringComparer.OrdinalIgnoreCase))
                                        {
                                            properties.Add(prop);
                                        }
                                    }
                                }

                                // Leaves the module loop even when $QueryProps is missing or
                                // blank, so action and output variables are then not consulted.
                                break;
                            }

                            if (psQueryPolicyRule.ActionVarVals != null && psQueryPolicyRule.ActionVarVals.Any())
                            {
                                ExtSetVal extSetVal = psQueryPolicyRule.ActionVarVals.Find(z => string.Equals(z.Var, "$ActionProps"));

                                if (extSetVal != null && !string.IsNullOrWhiteSpace(extSetVal.Val))
                                {
                                    foreach (var prop in extSetVal.Val.Split(new char[] { ',' }).Select(s => s.Trim())
                                        .Where(s => s != "*" && s.Length > 0).ToList())
                                    {
                                        if (!properties.Contains(prop, StringComparer.OrdinalIgnoreCase))
                                        {
                                            properties.Add(prop);
                                        }
                                    }
                                }

                                // Same rule for action variables: a non-empty ActionVarVals ends
                                // the search whether or not $ActionProps yields anything.
                                break;
                            }

                            if (psQueryPolicyRule.OutputVarVals != null && psQueryPolicyRule.OutputVarVals.Any())
                            {
                                ExtSetVal extSetVal = psQueryPolicyRule.OutputVarVals.Find(z => string.Equals(z.Var, "$OutputProps"));

                                if (extSetVal != null && !string.IsNullOrWhiteSpace(extSetVal.Val))
                                {
                                    foreach (var prop in extSetVal.Val.Split(new char[] { ',' }).Select(s => s.Trim())
                                        .Where(s => s != "*" && s.Length > 0).ToList())
                                    {
                                        if (!properties.Contains(prop, StringComparer.OrdinalIgnoreCase))
                                        {
                                            properties.Add(prop);
                                        }
                                    }
                                }

                                // Output variables are the last group tried; reaching this break
                                // also ends the module loop.
                                break;
                            }
                        }
                    }


                }
            }

            // special get additional props
            if (pp.SourceType == PropertyPickerInfoType.PowerShellCmdLet || pp.SourceType == PropertyPickerInfoType.DLLClass_Method_Return_StrOut_Advp_IfDefined)
            {
                // For the mailbox server, mailbox database and directory-role sources, the
                // placeholder entries $Null and * are removed from both lists. List.Remove drops
                // only the first case-sensitive occurrence of each.
                if (pp.TypeNames.Contains("GetMailboxServer", StringComparer.OrdinalIgnoreCase) ||
                    pp.TypeNames.Contains("GetMailboxDatabase", StringComparer.OrdinalIgnoreCase) ||
                    pp.TypeNames.Contains("GetCGraphResource_directoryRoles", StringComparer.OrdinalIgnoreCase))
                {
                    if (properties.Contains("$Null"))
                    {
                        properties.Remove("$Null");
                    }

                    if (properties.Contains("*"))
                    {
                        properties.Remove("*");
                    }

                    if (selproperties.Contains("$Null"))
                    {
                        selproperties.Remove("$Null");
                    }

                    if (selproperties.Contains("*"))
                    {
                        selproperties.Remove("*");
                    }
                }
            }

            // For the cmdlet source types, every "($Null)" entry in any casing is removed from
            // both lists.
            if (pp.SourceType == PropertyPickerInfoType.PowerShellCmdLet || pp.SourceType == PropertyPickerInfoType.PowerShellCmdLetExGetPickerProps)
            {
                if (selproperties.Contains("($Null)", StringComparer.OrdinalIgnoreCase))
                {
                    selproperties.RemoveAll(z => StringComparer.OrdinalIgnoreCase.Equals(z, "($Null)"));
                }

                if (properties.Contains("($Null)", StringComparer.OrdinalIgnoreCase))
                {
                    properties.RemoveAll(z => StringComparer.OrdinalIgnoreCase.Equals(z, "($Null)"));
                }
            }
           


            // Web column picker: the current string value is the initial selection. A value
            // starting with $ is expanded on a background task into a comma-joined list through
            // the communication manager. If that fails or returns nothing, the raw value is kept
            // and any exception is only logged.
            if (this.type == "WebColumnPropertiesPicker")
            {

                string initValue = Value as string;

                // initValue is captured by both lambdas, so the continuation sees the expanded
                // value when the background task replaced it.
                Task.Factory.StartNew(() =>
                    {
                        if (initValue != null)
                        {

                            if (initValue.Trim().StartsWith("$"))
                            {
                                try
                                {
                                    var variableValues = RootNode.GetRootNode().ParentVM.CommunicationManager.GetPropertiesList(_evaluateExtensionVariable, initValue);

                                    if (variableValues != null && variableValues.Count > 0)
                                    {
                                        initValue = String.Join(",", variableValues);
                                    }
                                }
                                catch (Exception xc)
                                {
                                    PM.GetLog().Trace(xc, "GetProps>>");
                                }

                            }
                        }
                    }

                ).ContinueWith(xx =>
                {
                    // This continuation runs after the first task whatever its outcome. It is
                    // scheduled on the synchronization context captured when this method runs,
                    // which lets it create and show a WPF dialog.
                    var pDlg = new WebColumnPickerDlg();

                    pDlg.Owner = Hwnd;

                    // Candidates are deduplicated through a HashSet, which compares
                    // case-sensitively by default.
                    var pickvm = new WebColumnPickerViewModel(new HashSet<string>(properties) ,
                        initValue)
                    {
                        Caption = "Properties to display"
                    };

                    pDlg.DataContext = pickvm;
                    pickvm.Hwnd = pDlg;

                    if (pDlg.ShowDialog() == true)
                    {
                        // When the parameter has a source control and possible values, the result
                        // goes to the combo text and manual value and Value is cleared. Otherwise
                        // it becomes Value and InitValue with the manual value cleared. The other
                        // dialogs below repeat this write-back.
                        if (this.SourceSontrol != null && ((this.ExtendedPossibleValues != null &&
                             this.ExtendedPossibleValues.Any()) ||
                             (this.PossibleValues != null && this.PossibleValues.Any())))
                        {
                            this.Value = null;

                            this.UpdateComboText(pickvm.ResultString);
                            this.ComboManualValue = pickvm.ResultString;


                        }
                        else
                        {
                            this.ComboManualValue = null;
                            this.Value = pickvm.ResultString; // update via binding
                            this.InitValue = pickvm.ResultString;

                        }


                    }

                }, TaskScheduler.FromCurrentSynchronizationContext());

                // The dialog opens from the continuation, so the method returns before the user
                // has chosen anything.
                return;
            }

            if (this.type == "AttrMappingPropertiesPicker")
            {

                // Same flow as the web column picker with the attribute mapping dialog, but this
                // view model is given no Hwnd back-reference.
                string initValue = Value as string;

                Task.Factory.StartNew(() =>
                    {
                        if (initValue != null)
                        {

                            if (initValue.Trim().StartsWith("$"))
                            {
                                try
                                {
                                    var variableValues = RootNode.GetRootNode().ParentVM.CommunicationManager.GetPropertiesList(_evaluateExtensionVariable, initValue);

                                    if (variableValues != null && variableValues.Count > 0)
                                    {
                                        initValue = String.Join(",", variableValues);
                                    }
                                }
                                catch (Exception xc)
                                {
                                    PM.GetLog().Trace(xc, "GetProps>>");
                                }

                            }
                        }
                    }

                ).ContinueWith(xx =>
                {
                    var pDlg = new AttrMappingPickerDlg();

                    pDlg.Owner = Hwnd;

                    var pickvm = new AttrMappingPickerViewModel(new HashSet<string>(properties),
                        initValue)
                    {
                        Caption = "Attribute Mapping"
                    };

                    pDlg.DataContext = pickvm;

                    if (pDlg.ShowDialog() == true)
                    {
                        if (this.SourceSontrol != null && ((this.ExtendedPossibleValues != null &&
                             this.ExtendedPossibleValues.Any()) ||
                             (this.PossibleValues != null && this.PossibleValues.Any())))
                        {
                            this.Value = null;

                            this.UpdateComboText(pickvm.ResultString);
                            this.ComboManualValue = pickvm.ResultString;


                        }
                        else
                        {
                            this.ComboManualValue = null;
                            this.Value = pickvm.ResultString; // update via binding
                            this.InitValue = pickvm.ResultString;

                        }


                    }

                }, TaskScheduler.FromCurrentSynchronizationContext());

                return;
            }

            if (this.type == "AttrMappingPropertiesPicker2")
            {

                string initValue = Value as string;

                Task.Factory.StartNew(() =>
                    {
                        if (initValue != null)
                        {
                            if (initValue.Trim().StartsWith("$"))
                            {
                                try
                                {
                                    var variableValues = RootNode.GetRootNode().ParentVM.CommunicationManager.GetPropertiesList(_evaluateExtensionVariable, initValue);

                                    if (variableValues != null && variableValues.Count > 0)
                                    {
                                        initValue = String.Join(",", variableValues);
                                    }
                                }
                                catch (Exception xc)
                                {
                                    PM.GetLog().Trace(xc, "GetProps>>");
                                }

                            }
                        }
                    }

                ).ContinueWith(xx =>
                {
                    var pDlg = new AttrMappingPickerDlg2();

                    pDlg.Owner = Hwnd;

                    // This dialog takes properties2 and properties as two separate candidate sets,
                    // with default left and right headers for data source and target.
                    var pickvm = new AttrMappingPickerViewModel2(new HashSet<string>(properties2), new HashSet<string>(properties),
                        initValue)
                    {
                        Caption = "Attribute Mapping",
                        HeaderL = "Data source",
                        HeaderR = "Target",
                    };

                    // For the SQL and Oracle update rules, matched as either this rule or the base
                    // rule, the headers name the AD property side and the database column side.
                    if (this.thisRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateSQLDatabaseRuleId ||
                        this.baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateSQLDatabaseRuleId ||
                        this.thisRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateOracleDatabaseRuleId ||
                        this.baseRule == Cyverex.PolicyManager.Common.Misc.SharedGuids.ADUsersUpdateOracleDatabaseRuleId  )
                    {
                        
                        pickvm.Caption = "Attribute Mapping";
                        pickvm.HeaderL = "AD user property";
                        pickvm.HeaderR = "Database table column";
                    }

                    pDlg.DataContext = pickvm;

                    if (pDlg.ShowDialog() == true)
                    {
                        if (this.SourceSontrol != null && ((this.ExtendedPossibleValues != null &&
                             this.ExtendedPossibleValues.Any()) ||
                             (this.PossibleValues != null && this.PossibleValues.Any())))
                        {
                            this.Value = null;

                            this.UpdateComboText(pickvm.ResultString);
                            this.ComboManualValue = pickvm.ResultString;


                        }
                        else
                        {
                            this.ComboManualValue = null;
                            this.Value = pickvm.ResultString; // update via binding
                            this.InitValue = pickvm.ResultString;

                        }


                    }

                }, TaskScheduler.FromCurrentSynchronizationContext());

                return;
            }


            // Default path: a property picker seeded with the deduplicated candidates and the
            // current selection, shown modally, in single-select mode when singleSelect is set.
            var pDlg0 = new PropertyPickerDlg();

            pDlg0.Owner = Hwnd;

            var pickvm0 = new PropertyPickerViewModel(new HashSet<string>(properties), selproperties)
            {                
                SingleSelectMode = singleSelect,
                Caption = this.caption,
                
            };

            pDlg0.DataContext = pickvm0;
            pickvm0.Hwnd = pDlg0;

            if (pDlg0.ShowDialog() == true)
            {
                // Outside variable-provision mode, the comma-separated result is written back as
                // it is and the method ends.
                if (!bVarProvision)
                {
                    if (this.SourceSontrol != null && ((this.ExtendedPossibleValues != null &&
                         this.ExtendedPossibleValues.Any()) ||
                         (this.PossibleValues != null && this.PossibleValues.Any())))
                    {
                        this.Value = null;

                        this.UpdateComboText(pickvm0.ResultString);
                        this.ComboManualValue = pickvm0.ResultString;

                        
                    }
                    else
                    {
                        this.ComboManualValue = null;
                        this.Value = pickvm0.ResultString;
                        this.InitValue = pickvm0.ResultString;

                        
                    }

                   return;
                }

                // In variable-provision mode each selected name becomes $FoundObject.<name>,
                // joined with + and wrapped in parentheses or braces depending on
                // bVarProvisionNoBrace. Names containing a space or hyphen lose surrounding quotes
                // and spaces and are single-quoted, e.g. "Name, Given-Name" gives
                // {$FoundObject.Name+$FoundObject.'Given-Name'}.
                if (!string.IsNullOrWhiteSpace(pickvm0.ResultString))
                {
                    var sbb = new StringBuilder();

                    sbb.Append(bVarProvisionNoBrace ? "(" : "{");

                    int idx = 0;

                    foreach (var xx in pickvm0.ResultString.Split(new char[] { ',' }))
                    {
                        if (idx != 0)
                        {
                            sbb.Append("+");
                        }

                        var txProp = xx.Trim();
                        if (txProp.Contains(" ") || txProp.Contains("-"))
                        {
                            txProp = "'" + txProp.Trim(new char[] {'\'', '"', ' '}) + "'";
                        }

                        sbb.Append(String.Format("$FoundObject.{0}", txProp));
                        idx++;
                    }

                    sbb.Append(bVarProvisionNoBrace ? ")" : "}");

                    // The built expression is written back like the plain result, except that
                    // InitValue is left unchanged. An empty or blank result writes nothing.
                    if (this.SourceSontrol != null && ((this.ExtendedPossibleValues != null &&
                           this.ExtendedPossibleValues.Any()) ||
                           (this.PossibleValues != null && this.PossibleValues.Any())))
                    {
                        this.Value = null;
                        this.UpdateComboText(sbb.ToString());
                        this.ComboManualValue = sbb.ToString();
                    }
                    else
                    {
                        this.ComboManualValue = null;
                        this.Value = sbb.ToString();
                    }
                }

            }
        }       
    }
}
