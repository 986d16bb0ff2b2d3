/*
 * Loads PowerShell function definitions into one shared PowerShell instance: a common script runs
 * first, then each extension's scripts run in turn. Before a script runs, the definitions of a
 * fixed set of well-known function names are renamed with a prefix built from the extension's Id,
 * so several extensions can define the same names in one session without overwriting each other.
 * The prefixed names are collected per extension and handed back through an out dictionary keyed
 * by extension Id, which callers use to call that extension's own copy of each function. A
 * separate helper strips characters from a string so it can be used as a file name.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        #region ********* Helper Functions *********
        /// <summary>
        /// Needs a PowerShell instance that stays alive afterwards, because the functions defined
        /// here live in its session state and are called later by their prefixed names. A failing
        /// common script is not caught here and ends the call. A failing extension script is only
        /// logged, and loading goes on with the next script.
        /// </summary>
        public static void InitScripts(PowerShell psHost, IEnumerable<PmExtension> pmExt, out Dictionary<string, FixedFuncNames> closeopenFunctions)
        {
            // Set before anything can throw, so the out parameter is always assigned and keeps
            // whatever entries were added before a failure.
            closeopenFunctions = new Dictionary<string, FixedFuncNames>();

            // The common script runs once, before any extension, so its definitions are already in
            // the session when extension scripts are loaded.
            psHost.AddScript(Resource.CommonScript).Invoke();
            // AddScript appends to the instance's command list, so without this clear the next
            // Invoke would run the common script again ahead of the extension script.
            psHost.Commands.Clear();

            // Each extension gets its own set of found names, and the names are reset for every
            // extension.
            foreach (PmExtension psGalext in pmExt)
            {
                // An extension with a null or empty script list is skipped and gets no entry in
                // the dictionary.
                if (psGalext.Scripts != null && psGalext.Scripts.Count > 0)
                {
                    // An empty value means the function has not been found yet for this extension.
                    // Once a script renames it, the variable holds the prefixed name, and later
                    // scripts of the same extension skip that pattern. Only the first script that
                    // defines a given function gets it renamed, and a later redefinition keeps its
                    // bare name.
                    string openConnectionName = string.Empty;
                    string keepAlive = string.Empty;
                    string closeConnectionName = string.Empty;
                    string checkSettingsName = string.Empty;
                    string checkPreRequirements = string.Empty;
                    string addConstructedGroupMembers = string.Empty;
                    string addConstructedGroup = string.Empty;
                    string removeConstructedGroupMembers = string.Empty;
                    string removeConstructedGroup = string.Empty;
                    string setConstructedGroupMembers = string.Empty;
                    string getGroupMembership = string.Empty;
                    string lookupMemberObject = string.Empty;
                    string setTargetGroupNote = string.Empty;
                    string setTargetGroupInfo = string.Empty;
                    string setGroupProperties = string.Empty;
                    string getGroupsByNames = string.Empty;
                    string getGroupsByIds = string.Empty;
                    string getADAccountDN = string.Empty;
                    string updateChangeHistory = string.Empty;
                    string updateTgmChangeHistory = string.Empty;
                    string sendGroupAlert = string.Empty;
                    string getGroupOwners = string.Empty;
                    string handleNewAdminUnitsParams = string.Empty;

                    // Used unchanged as the dictionary key, while the prefix below drops its dots.
                    string externalID = psGalext.Id;

                    foreach (var ps in psGalext.Scripts)
                    {
                        // Removes the dots from the Id. For example, Id "Acme.Ad.Sync" gives
                        // prefix "AcmeAdSync", so "OpenConnection" becomes
                        // "AcmeAdSyncOpenConnection". The value is the same for every script of
                        // the extension.
                        string fixedPrefix = psGalext.Id.Replace(".", "");
                        string cmd = ps.ScriptText;

                        // Blank scripts are neither rewritten nor run.
                        if (string.IsNullOrWhiteSpace(cmd)) { continue; }

                        // Each script has its own try block, so one failing script does not stop
                        // the remaining scripts or extensions. Names captured by the rewrite stay
                        // set even when the later Invoke fails, because they are assigned before
                        // the script runs.
                        try
                        {
                            // The pattern matches "function", optional whitespace, the exact name
                            // (case-sensitive), then optional whitespace and an opening brace. A
                            // definition with a parenthesised parameter list, such as "function
                            // OpenConnection($a) {", has no brace right after the name, so it is
                            // not renamed. The tail group keeps the original spacing and brace.
                            // For example, "function   OpenConnection  {" becomes "function
                            // AcmeAdSyncOpenConnection  {".
                            if (string.IsNullOrWhiteSpace(openConnectionName))
                            {
                                // Regex.Replace calls the evaluator once for each match, and the
                                // closure writes the outer variable as a side effect. When nothing
                                // matches, the text is returned unchanged and the variable stays
                                // empty.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>OpenConnection)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    // Every match writes the same value, so several matches in one
                                    // script still leave a single consistent name.
                                    openConnectionName = fixedPrefix + funcName;

                                    // The rebuilt text always has exactly one space after
                                    // "function", whatever spacing the script used there.
                                    return string.Format("function {0}{1}", openConnectionName, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(keepAlive))
                            {
                                // Same rewrite as above for the KeepAlive definition.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>KeepAlive)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    keepAlive = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", keepAlive, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(closeConnectionName))
                            {
                                // Same rewrite for CloseConnection, whose prefixed name is paired
                                // with the OpenConnection name in the result.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>CloseConnection)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    closeConnectionName = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", closeConnectionName, tail);
                                }
                                );
                            }

                            if (string.IsNullOrWhiteSpace(checkSettingsName))
                            {
                                // Same rewrite for CheckSettings.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>CheckSettings)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    checkSettingsName = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", checkSettingsName, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(checkPreRequirements))
                            {
                                // Same rewrite for CheckPreRequirements.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>CheckPreRequirements)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    checkPreRequirements = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", checkPreRequirements, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(addConstructedGroupMembers))
                            {
                                // The hyphen is kept in the prefixed name, so
                                // "Add-ConstructedGroupMembers" becomes
                                // "AcmeAdSyncAdd-ConstructedGroupMembers".
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Add-ConstructedGroupMembers)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    addConstructedGroupMembers = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", addConstructedGroupMembers, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(addConstructedGroup))
                            {
                                // The function matched here is named Create-ConstructedGroup, and
                                // its prefixed name is stored under AddConstructedGroup in the
                                // result.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Create-ConstructedGroup)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    addConstructedGroup = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", addConstructedGroup, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(removeConstructedGroup))
                            {
                                // This pattern does not catch "Remove-ConstructedGroupMembers",
                                // because the brace must follow the name directly apart from
                                // whitespace. The Members variant is handled by its own pattern
                                // further down.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Remove-ConstructedGroup)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    removeConstructedGroup = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", removeConstructedGroup, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(updateChangeHistory))
                            {
                                // Same rewrite for Update-ChangeHistory. "function
                                // Update-TgmChangeHistory" cannot match here because the text
                                // after "function" must start with "Update-ChangeHistory".
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Update-ChangeHistory)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    updateChangeHistory = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", updateChangeHistory, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(updateTgmChangeHistory))
                            {
                                // Same rewrite for Update-TgmChangeHistory.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Update-TgmChangeHistory)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    updateTgmChangeHistory = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", updateTgmChangeHistory, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(removeConstructedGroupMembers))
                            {
                                // This runs after the Remove-ConstructedGroup rewrite, and the
                                // order does not matter because neither pattern can match the
                                // other's definition.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Remove-ConstructedGroupMembers)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    removeConstructedGroupMembers = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", removeConstructedGroupMembers, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(setConstructedGroupMembers))
                            {
                                // Same rewrite for Set-ConstructedGroupMembers.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Set-ConstructedGroupMembers)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    setConstructedGroupMembers = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", setConstructedGroupMembers, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(getGroupMembership))
                            {
                                // Same rewrite for Get-GroupMembership.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Get-GroupMembership)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    getGroupMembership = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", getGroupMembership, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(lookupMemberObject))
                            {
                                // Same rewrite for Lookup-MemberObject.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Lookup-MemberObject)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    lookupMemberObject = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", lookupMemberObject, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(setTargetGroupNote))
                            {
                                // Same rewrite for Set-TargetGroupNote.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Set-TargetGroupNote)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    setTargetGroupNote = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", setTargetGroupNote, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(setTargetGroupInfo))
                            {
                                // Same rewrite for Set-TargetGroupInfo.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Set-TargetGroupInfo)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    setTargetGroupInfo = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", setTargetGroupInfo, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(setGroupProperties))
                            {
                                // Same rewrite for Set-GroupProperties.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Set-GroupProperties)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    setGroupProperties = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", setGroupProperties, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(getGroupsByNames))
                            {
                                // Same rewrite for Get-GroupsByNames.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Get-GroupsByNames)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    getGroupsByNames = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", getGroupsByNames, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(getGroupsByIds))
                            {
                                // Same rewrite for Get-GroupsByIds.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Get-GroupsByIds)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    getGroupsByIds = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", getGroupsByIds, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(getADAccountDN))
                            {
                                // Same rewrite for Get-ADAccountDN.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Get-ADAccountDN)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    getADAccountDN = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", getADAccountDN, tail);
                                });
                            }
                            if (string.IsNullOrWhiteSpace(sendGroupAlert))
                            {
                                // Same rewrite for Send-GroupAlert.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Send-GroupAlert)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    sendGroupAlert = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", sendGroupAlert, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(getGroupOwners))
                            {
                                // Same rewrite for Get-GroupOwners.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>Get-GroupOwners)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    getGroupOwners = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", getGroupOwners, tail);
                                });
                            }

                            if (string.IsNullOrWhiteSpace(handleNewAdminUnitsParams))
                            {
                                // Same rewrite for HandleNewAdminUnitsParams, the last of the
                                // names this method looks for.
                                cmd = System.Text.RegularExpressions.Regex.Replace(input: cmd, pattern: @"((function)\s*(?<funct>HandleNewAdminUnitsParams)(?<tail>\s*{))", evaluator: (match) =>
                                {
                                    string funcName = match.Groups["funct"].Value;
                                    string tail = match.Groups["tail"].Value;
                                    handleNewAdminUnitsParams = fixedPrefix + funcName;

                                    return string.Format("function {0}{1}", handleNewAdminUnitsParams, tail);
                                });
                            }

                            // The error stream is shared across Invoke calls, so leftover records
                            // from an earlier script would otherwise be blamed on this one and
                            // logged again.
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();

                            // Guarantees the pipeline holds only this script.
                            psHost.Commands.Clear();
                            psHost.AddScript(cmd);
                            // Running the rewritten script defines its functions, under their
                            // prefixed names, in the shared session. The returned objects are not
                            // used.
                            var _psOut = psHost.Invoke();
                            // Cleared straight away so no later Invoke on this instance runs the
                            // extension script again.
                            psHost.Commands.Clear();

                            // Non-terminating errors do not make Invoke throw, so they are read
                            // from the stream here. Terminating errors throw from Invoke itself
                            // and reach the same catch.
                            PSDataCollection<ErrorRecord> errList = psHost.Streams.Error;
                            if (errList != null && errList.Count > 0)
                            {
                                // All error records are joined into one message, one record per
                                // line, so the log gets a single entry per failing script.
                                StringBuilder psError = new StringBuilder();
                                foreach (var err in errList)
                                {
                                    psError.AppendLine(err.ToString());
                                }

                                // Thrown only to reach the catch below, which logs the message and
                                // moves on to the next script.
                                throw new Exception(psError.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only logged, never rethrown, so a broken script leaves its extension
                            // partly loaded and its captured names still in place.
                            PolicyManagerWindowsService.GetLog().Error(ex, "InitScripts>>");
                        }
                    }

                    // An entry is added only if at least one known function was found. An
                    // extension whose scripts define none of them gets no entry. Names that were
                    // never found stay string.Empty in the entry. This Add is outside the try
                    // block, so two extensions with the same Id make it throw an ArgumentException
                    // out of InitScripts, after earlier extensions have already been loaded.
                    if (!string.IsNullOrWhiteSpace(openConnectionName) || !string.IsNullOrWhiteSpace(closeConnectionName) ||
                        !string.IsNullOrWhiteSpace(checkSettingsName) || !string.IsNullOrWhiteSpace(checkPreRequirements) ||
                        !string.IsNullOrWhiteSpace(addConstructedGroupMembers) || !string.IsNullOrWhiteSpace(addConstructedGroup) ||
                        !string.IsNullOrWhiteSpace(removeConstructedGroupMembers) || !string.IsNullOrWhiteSpace(removeConstructedGroup) ||
                        !string.IsNullOrWhiteSpace(setConstructedGroupMembers) || !string.IsNullOrWhiteSpace(getGroupMembership) ||
                        !string.IsNullOrWhiteSpace(lookupMemberObject) || !string.IsNullOrWhiteSpace(setTargetGroupNote) ||
                        !string.IsNullOrWhiteSpace(setTargetGroupInfo) || !string.IsNullOrWhiteSpace(setGroupProperties)
                        || !string.IsNullOrWhiteSpace(getGroupsByNames) || !string.IsNullOrWhiteSpace(getGroupsByIds) || !string.IsNullOrWhiteSpace(getADAccountDN) ||
                        !string.IsNullOrWhiteSpace(sendGroupAlert) || !string.IsNullOrWhiteSpace(updateChangeHistory) ||
                        !string.IsNullOrWhiteSpace(updateTgmChangeHistory) || !string.IsNullOrWhiteSpace(keepAlive) ||
                        !string.IsNullOrWhiteSpace(handleNewAdminUnitsParams) || !string.IsNullOrWhiteSpace(getGroupOwners)
                        )
                        closeopenFunctions.Add(
                            externalID,
                            new FixedFuncNames()
                            {
                                OpenConnection = openConnectionName,
                                CloseConnection = closeConnectionName,
                                CheckSettings = checkSettingsName,
                                CheckPreRequirements = checkPreRequirements,
                                AddConstructedGroupMembers = addConstructedGroupMembers,
                                AddConstructedGroup = addConstructedGroup,
                                RemoveConstructedGroupMembers = removeConstructedGroupMembers,
                                RemoveConstructedGroup = removeConstructedGroup,
                                SetConstructedGroupMembers = setConstructedGroupMembers,
                                GetGroupMembership = getGroupMembership,
                                LookupMemberObject = lookupMemberObject,
                                SetTargetGroupNote = setTargetGroupNote,
                                SetTargetGroupInfo = setTargetGroupInfo,
                                SetGroupProperties = setGroupProperties,
                                GetGroupsByNames = getGroupsByNames,
                                GetGroupsByIds = getGroupsByIds,
                                GetADAccountDN = getADAccountDN,
                                KeepAlive = keepAlive,
                                UpdateChangeHistory = updateChangeHistory,
                                UpdateTgmChangeHistory = updateTgmChangeHistory,
                                SendGroupAlert = sendGroupAlert,
                                GetGroupOwners = getGroupOwners,
                                HandleNewAdminUnitsParams = handleNewAdminUnitsParams
                            });
                }
            }
        }
        #endregion

        internal static string CleanFileName(string fileName)
        {
            // Aggregate starts from fileName and runs one whole-string Replace for each invalid
            // character, so every occurrence of that character is removed and not just the first.
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), String.Empty)).Replace("[", "_").Replace("]", "_")
                .Replace("™","").Replace("®","").Replace("©", "");
        }
    }
}
