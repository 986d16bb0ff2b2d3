/*
 * Applies a directory policy to one object. It can replace the manager on groups tied to the
 * object, then write a configured list of attribute rules onto it, and it can undo both steps
 * later. Execute records each step as an OpAction in the returned OperationData, with the details
 * Undo needs: group records for the manager step, and old/new AttrValues pairs for the attribute
 * step. Undo takes such an OperationData, finds the steps by their action-name constants, restores
 * managers from the group records and writes the saved old values back. The attribute step
 * snapshots current values before writing, expands token rules through TokensProcessor, converts
 * the text to the schema syntax and sends all changes in a single commit.
 */
using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Core;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Xml;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Besides the settable PolicyId, the class holds no state, so every Execute and Undo call
    /// builds its own OperationData and reads all inputs from the context and the config.
    /// </summary>
    internal class AttributesUpdatePolicy : IBasePolicy
    {
        /// <summary>
        /// Execute writes these strings into OpAction.ActionName, and Undo looks the steps up again
        /// by the same strings through OpAction.GetActionByName. Renaming one of them stops Undo
        /// from finding steps in results made under the old name.
        /// </summary>
        private const string ActionReplaceManager = "replaceManager";
        private const string ActionAttributeUpdate = "updateAttributes";
        /// <summary>
        /// The undo names only label the actions that Undo itself reports; no lookup uses them.
        /// </summary>
        private const string ActionUndoAttributeUpdate = "undoUpdateAttributes";
        private const string ActionUndoReplaceManager = "undoReplaceManager";

        #region IBasePolicy implementation
        public string Description
        {
            get
            {
                return Resources.PolicyDescription_UpdateAttributes;
            }
        }

        public Guid PolicyId { get; set; }

        public string PolicyDisplayName
        {
            get
            {
                return Resources.AttributesUpdatePolicy_DisplayName;
            }
        }

        /// <summary>
        /// Returns an empty string for a missing value, so every report row gets text; otherwise
        /// the printable form comes from AttrValues.GetImage.
        /// </summary>
        private string GetPrintableAttrValue(AttrValues a)
        {
            if (a == null)
            {
                return String.Empty;
            }

            return a.GetImage();
        }

        /// <summary>
        /// Runs the manager step and then the attribute step. A failure in either one is recorded
        /// in its own action and does not stop the other. The returned status starts at Success and
        /// only moves away from it on failure.
        /// </summary>
        public KeyValuePair<OperationResult, OperationData> Execute(IExecutionContext context)
        {
            ADUCMenuExtension.GetLogger().Trace("Execute>>");

            // ArrObjects is the same list object that the returned pair carries as its value, so
            // the actions added further down show up in the result.
            OperationData opData = new OperationData
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };

            // OperationResult is a class, so setting policyResult.Key.Status below changes the
            // result that is returned, even though the pair itself is read-only.
            KeyValuePair<OperationResult, OperationData> policyResult = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), opData);

            //const status - success by default, it should be changed in case of some failure
            policyResult.Key.Status = ExecutionResult.Success;

            //read policy parameters
            AttributesUpdatePolicyConfig updateCfg;
            // The "as" cast gives null for a missing config or one of the wrong type. The policy
            // then fails at once, with an empty ArrObjects list and no directory access.
            updateCfg = context.GetPolicyConfig(typeof(AttributesUpdatePolicyConfig)) as AttributesUpdatePolicyConfig;

            if (updateCfg == null)
            {
                policyResult.Key.ErrorMessage = Resources.Policy_Parameters_Werent_Specified;
                ADUCMenuExtension.GetLogger().Error("AttributesUpdatePolicyConfig not found.");
                policyResult.Key.Status = ExecutionResult.Failed;
                return policyResult;
            }

            // This action is created before the branch, so the disabled, empty, error and failure
            // paths all fill the same object. The default Success stays only when every group is
            // updated.
            var repMgrAction = new OpAction()
            {
                ActionName = ActionReplaceManager,
                ActionDisplay = Resources.PolicyStep_GeneralReplaceManager,
                Result = ActionResult.Success
            };

            #region replace manager
            // The group update runs only when the config asks for it; otherwise the action is
            // marked skipped with the no-change text.
            if (updateCfg.ReplaceManager)
            {
                try
                {
                    ADOperationsMgr adOprMgr = new ADOperationsMgr(context.ConnectionManager);
                    var replaceResults = adOprMgr.ReplaceManagerOnGroups(context.ObjectAdsPath);
                    var details = new GroupMembersDetails
                    {
                        Records = new List<GroupMemberInfo>()
                    };

                    // Every returned record is copied into Details, including those with errors,
                    // because Undo later works from this list. For example, with three groups of
                    // which one reports HasError, the action becomes Failed and Details still
                    // holds all three records.
                    if (replaceResults.Count > 0)
                    {
                        bool hasError = false;
                        foreach (var item in replaceResults)
                        {
                            if (item.HasError)
                            {
                                hasError = true;
                            }
                            details.Records.Add(item);
                        }

                        repMgrAction.Details = details;

                        if (hasError)
                        {
                            repMgrAction.OperationError = "ManagedBy was not updated on one or more groups";
                            repMgrAction.Result = ActionResult.Failed;
                            // The status is combined with the earlier one through StatusHelper
                            // rather than overwritten, so several steps can add to one overall
                            // result.
                            policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, false);
                        }
                        else
                        {
                            policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, true);
                        }
                        // The values stay empty here because the per-group results travel in
                        // Details instead.
                        repMgrAction.NewVal = String.Empty;
                        repMgrAction.OldVal = String.Empty;
                    }
                    else
                    {
                        // No Update
                        repMgrAction.Result = ActionResult.Skiped;
                        // An empty result list is reported like a disabled step: the action is
                        // skipped and the overall status is not touched.
                        repMgrAction.NewVal = Resources.Report_NoChange;
                        repMgrAction.OldVal = String.Empty;
                    }

                    ADUCMenuExtension.GetLogger().Info(String.Format("[Replace Manager] Result: {0}", policyResult.Key.Status));
                }
                catch (Exception ex)
                {
                    // Any exception from the group update ends up here. The LDAP error text (or a
                    // default) is both logged and stored as OperationError for the report.
                    ADUCMenuExtension.GetLogger().ErrorException("[Replace Manager] Result: |", ex);
                    string errorString = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error(String.Format("Details:{0}", errorString));
                    policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, false);
                    repMgrAction.Result = ActionResult.Failed;
                    repMgrAction.NewVal = String.Empty;
                    repMgrAction.OldVal = String.Empty;
                    repMgrAction.OperationError = errorString;
                }
            }
            else
            {
                // No Update
                repMgrAction.Result = ActionResult.Skiped;
                repMgrAction.NewVal = Resources.Report_NoChange;
                repMgrAction.OldVal = String.Empty;
            }
            #endregion

            // The manager action is added on every path once the config is found, so it always
            // comes before the attribute action in ArrObjects.
            opData.ArrObjects.Add(repMgrAction);

            #region update attributes
            var updAttrsAction = new OpAction()
            {
                ActionName = ActionAttributeUpdate,
                Result = ActionResult.Success
            };

            // The rules are copied so that the hide-from-address-lists rule added below changes
            // only this run's list and not the config object.
            List<UpdateAttrRule> listAttrsAndRules = null;
            if (updateCfg.ListAttrsAndRules != null)
            {
                listAttrsAndRules = new List<UpdateAttrRule>(updateCfg.ListAttrsAndRules);
            }

            // HideFromGAL is checked only inside this branch, so it has an effect only when at
            // least one attribute rule is configured.
            if (listAttrsAndRules != null && listAttrsAndRules.Count > 0)
            {
                if (updateCfg.HideFromGAL)
                {
                    // if the attribute has been not set in configuration add it
                    if (listAttrsAndRules.Find(x => String.Compare(x.LdapAttrName, "msExchHideFromAddressLists", StringComparison.OrdinalIgnoreCase) == 0) == null)
                    {
                        // The name check ignores case, so a rule already configured for this
                        // attribute keeps its own value. Only a missing rule is added, with the
                        // value "true".
                        listAttrsAndRules.Add(new UpdateAttrRule
                        {
                            LdapAttrName = "msExchHideFromAddressLists",
                            Rule = "true"
                        });
                    }
                }

                try
                {
                    // keep tags to verify further changes                    
                    string lastTicket = String.Empty;
                    // Ticket and initiator come from the tagged accountNameHistory value read
                    // below. They stay empty when no tagged value exists, and they are handed to
                    // TokensProcessor.
                    string lastInitior = String.Empty;
                    string strAccNameXml = string.Empty;

                    // Maps LDAP attribute names to display names for this object class. It is used
                    // only to label the report rows.
                    var attrsSpec = context.ConnectionManager.GetSchemaHelper().GetDisplaySpec(context.ObjectClass);

                    AttrUpdateInfos updInfos = new AttrUpdateInfos
                    {
                        AttrsRecords = new List<AttrUpdateInfo>(),
                        AttrsDisplayRecords = new List<AttrDisplInfo>()
                    };

                    // This entry is used to read the original values and is the source for
                    // TokensProcessor. Writes are staged on a second entry for the same path, so
                    // their property cache is kept apart from the one read here.
                    using (DirectoryEntry resultEntry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                    {
                        IDictionary<string, AttrValues> attrValues = new Dictionary<string, AttrValues>();

                        #region Read Object Attributes
                        try
                        {
                            // accountNameHistory is always read, even when no rule targets it,
                            // because the ticket and initiator are taken from it. The check
                            // ignores case, so it is not added twice.
                            string[] arrAttr = listAttrsAndRules.Select(a => a.LdapAttrName).ToArray();

                            if (!arrAttr.Contains("accountNameHistory", StringComparer.OrdinalIgnoreCase))
                            {
                                List<string> trackableAttrsList = arrAttr.ToList();
                                trackableAttrsList.Add("accountNameHistory");
                                arrAttr = trackableAttrsList.ToArray();
                            }

                            // RefreshCache loads only the listed attributes into this entry's
                            // property cache.
                            resultEntry.RefreshCache(arrAttr);

                            foreach (string attr in arrAttr)
                            {
                                // Keys are the rule names exactly as configured, which is what the
                                // lookup in the update loop uses. Value is null for an unset
                                // attribute, the bare value for one value, and an array for
                                // several.
                                attrValues[attr] = new AttrValues(attr, resultEntry.Properties[attr].Value);
                            }

                            // For a single string, only that string is checked for the tag prefix.
                            // For several values, the first one that starts with the prefix is
                            // used. For null, nothing is parsed.
                            object value = resultEntry.Properties["accountNameHistory"].Value;
                            if (value != null)
                            {
                                if (value is String)
                                {
                                    string strValue = (string)value;
                                    if (strValue.StartsWith("<cyverexSCTag"))
                                    {
                                        strAccNameXml = strValue;
                                    }
                                }
                                else if (value is System.Collections.IEnumerable)
                                {
                                    System.Collections.IEnumerable valueEnum = value as System.Collections.IEnumerable;
                                    foreach (string strValue in valueEnum)
                                    {
                                        if (strValue.StartsWith("<cyverexSCTag"))
                                        {
                                            strAccNameXml = strValue;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(strAccNameXml))
                            {
                                XmlDocument xmlDoc = new XmlDocument();
                                // Malformed XML throws here. The catch below turns that into a
                                // generic read failure, so the whole attribute step is reported as
                                // failed and no attribute is written.
                                xmlDoc.LoadXml(strAccNameXml);
                                // Enumerating an XmlDocument visits its top-level nodes, and only
                                // element nodes have a non-null Attributes collection. If several
                                // nodes qualify, the last one sets ticket and initiator.
                                foreach (XmlNode item in xmlDoc)
                                {
                                    if (item != null && item.Attributes != null)
                                    {
                                        lastTicket = item.Attributes["ticket"].Value ?? String.Empty;
                                        lastInitior = item.Attributes["initiator"].Value ?? String.Empty;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ADUCMenuExtension.GetLogger().ErrorException("accountNameHistory |", ex);
                            // The original exception is only logged; callers see the resource
                            // message, which the outer catch stores as the action's error.
                            throw new Exception(Resources.FailedToReadObjectProperties);
                        }
                        #endregion

                        #region Processing Tokens
                        // Process tokens if any
                        TokensProcessor processor = new TokensProcessor(resultEntry)
                        {
                            TicketNumber = lastTicket,
                            StoredInitiator = lastInitior
                        };
                        // The processor gets the full rule list, including any added hide rule,
                        // before any value is generated in the loop below.
                        processor.PreReadAttributes(listAttrsAndRules);
                        #endregion

                        #region Update Attributes
                        // Changes to this entry are held in its property cache until CommitChanges
                        // after the loop. An exception before then means nothing is sent.
                        using (DirectoryEntry objADEntry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                        {
                            foreach (UpdateAttrRule item in listAttrsAndRules)
                            {
                                // If the schema lookup fails, syntax stays Unknwown. A non-empty
                                // rule then throws in ConvertValue and aborts the whole attribute
                                // step, but an empty rule still clears its attribute, because
                                // clearing does not convert anything.
                                NetAttrTypes syntax = NetAttrTypes.Unknwown;

                                #region get syntax
                                try
                                {
                                    syntax = context.ConnectionManager.GetSchemaHelper().GetSyntax(item.LdapAttrName);
                                    ADUCMenuExtension.GetLogger().Trace("Attribute - {0},  Syntax - {1}", item.LdapAttrName, syntax);
                                }
                                catch (Exception ex)
                                {
                                    ADUCMenuExtension.GetLogger().ErrorException("GetSyntax |", ex);
                                }
                                #endregion

                                AttrValues origAttrValue = null;
                                // origAttrValue is null only when this rule's name is not in the
                                // dictionary. The report then shows an empty old value and the
                                // record carries a null old value.
                                if (attrValues.ContainsKey(item.LdapAttrName))
                                {
                                    origAttrValue = attrValues[item.LdapAttrName];
                                }

                                // The label gives the display name followed by the LDAP name when
                                // the schema has one, for example "Job Title (title)" for title;
                                // otherwise just the LDAP name.
                                string ruleDisplayName = attrsSpec.ContainsKey(item.LdapAttrName) ? $"{attrsSpec[item.LdapAttrName]} ({item.LdapAttrName})" : item.LdapAttrName;

                                string origVal = GetPrintableAttrValue(origAttrValue);

                                // A null rule and a whitespace-only rule both become empty here
                                // and take the clearing path. For example, a rule of "  " removes
                                // the attribute.
                                string displayAttrRule = (item.Rule != null) ? item.Rule.Trim() : string.Empty;
                                // empty rule > remove attribute
                                if (String.IsNullOrWhiteSpace(displayAttrRule))
                                {
                                    #region remove

                                    // Clearing is staged like any other write and only reaches the
                                    // directory at CommitChanges.
                                    objADEntry.Properties[item.LdapAttrName].Clear();

                                    // The new value is recorded as null; Undo reads only the old
                                    // value from each record.
                                    updInfos.AttrsRecords.Add(new AttrUpdateInfo(origAttrValue, null));

                                    #region for displaying
                                    string trimmedVal = Resources.NotSet;
                                    updInfos.AttrsDisplayRecords.Add(new AttrDisplInfo(ruleDisplayName, origVal, trimmedVal));
                                    #endregion

                                    continue;
                                    #endregion
                                }

                                #region non-empty rule
                                string newAttrRule = displayAttrRule.Trim();
                                string output = newAttrRule;
                                // Rules with tokens are expanded by the processor, which can use
                                // the ticket and initiator read earlier. Other rules are written
                                // as literal text.
                                if (TokensProcessor.ContainsRule(newAttrRule))
                                {
                                    output = processor.GenerateValue(newAttrRule);
                                }

                                object value = output;

                                // A conversion failure throws out of the loop, so the remaining
                                // rules are skipped, CommitChanges never runs, and the catch below
                                // marks the step failed.
                                value = ConvertValue(item.LdapAttrName, syntax, output);

                                objADEntry.Properties[item.LdapAttrName].Value = value;

                                // The new value is recorded as the text before conversion, not as
                                // the converted object.
                                updInfos.AttrsRecords.Add(new AttrUpdateInfo(origAttrValue, new AttrValues(item.LdapAttrName, output)));

                                #region for displaying
                                string newVal = output;

                                updInfos.AttrsDisplayRecords.Add(new AttrDisplInfo(ruleDisplayName, origVal, newVal));
                                #endregion
                                #endregion
                            }

                            // All staged writes and clears for every rule go to the directory in
                            // one commit.
                            objADEntry.CommitChanges();
                            updAttrsAction.Result = ActionResult.Success;
                            updAttrsAction.NewVal = String.Empty;
                            updAttrsAction.OldVal = String.Empty;
                            updAttrsAction.Details = updInfos;
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    string errorString = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error("Can't update object properties DN: {0}, Error:{1}", context.ObjectAdsPath, errorString);
                    updAttrsAction.Result = ActionResult.Failed;
                    updAttrsAction.NewVal = String.Empty;
                    updAttrsAction.OldVal = String.Empty;
                    updAttrsAction.OperationError = errorString;
                    // Unlike the manager step, an attribute failure sets the overall status to
                    // Failed directly instead of combining it through StatusHelper.
                    policyResult.Key.Status = ExecutionResult.Failed;
                }
            }
            else
            {
                // no update
                updAttrsAction.Result = ActionResult.Skiped;
                // With no rules configured, the step is skipped with the no-change text and the
                // object is not opened.
                updAttrsAction.NewVal = Resources.Report_NoChange;
                updAttrsAction.OldVal = String.Empty;
            }
            #endregion

            // Added last on every path after the config check, so ArrObjects holds exactly these
            // two actions in this order.
            opData.ArrObjects.Add(updAttrsAction);
            ADUCMenuExtension.GetLogger().Trace("Execute<<");
            return policyResult;
        }

        /// <summary>
        /// Turns rule text into the CLR value that matches the attribute's schema syntax. Unknown
        /// or unlisted syntaxes, and dates that do not parse, fall through to the exception at the
        /// end. Numeric parse errors from Convert throw their own FormatException instead.
        /// </summary>
        private object ConvertValue(string ldapName, NetAttrTypes syntax, string value)
        {
            ADUCMenuExtension.GetLogger().Trace("ConvertValue>>");
            ADUCMenuExtension.GetLogger().Trace("ldapName:{0}, Syntax:{1}, value:{2}", ldapName, syntax, value);

            switch (syntax)
            {
                case NetAttrTypes.String:
                    return value;
                case NetAttrTypes.Int32:
                    // Non-numeric text such as "abc" throws FormatException here, which aborts the
                    // caller's attribute step.
                    return Convert.ToInt32(value);

                case NetAttrTypes.Boolean:
                    // "true" in any case gives true and "false" in any case gives false; any other
                    // text must parse as an integer, where nonzero gives true.
                    if ((string.Compare(value, "true", StringComparison.OrdinalIgnoreCase) == 0) || ((string.Compare(value, "false", StringComparison.OrdinalIgnoreCase) != 0) && (Convert.ToInt32(value) != 0)))
                    {
                        // Besides "true" in any case, text such as "2" also gives true, because it
                        // parses as a nonzero integer.
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case NetAttrTypes.ByteArray:
                    return Utility.ConvertOctetStringToByteArray(value);

                case NetAttrTypes.DateTime:

                    DateTime dt;
                    // TryParse uses the current culture. Text that does not parse leaves the
                    // switch and reaches the exception below.
                    if (DateTime.TryParse(value, out dt))
                    {
                        return dt;
                    }
                    break;

                case NetAttrTypes.ADsLargeInteger:
                    ADsLargeIntegerWrapper wrapper = new ADsLargeIntegerWrapper();
                    // The text must be a decimal 64-bit integer, for example "0". Other text makes
                    // Convert.ToInt64 throw.
                    wrapper.LargeIntegerValue = Convert.ToInt64(value);
                    return wrapper.Value;

                default:
                    break;
            }

            ADUCMenuExtension.GetLogger().Error(Resources.FailedToConvertRuleToAttribute, ldapName);
            // The message names the attribute through the resource format string, and the same
            // text is logged just before the throw.
            throw new Exception(String.Format(Resources.FailedToConvertRuleToAttribute, ldapName));
        }

        /// <summary>
        /// Reverses an earlier Execute result passed in undoOpInfo. Managers are restored from its
        /// group records first, then attribute old values are written back, and each step gets its
        /// own action in the new result.
        /// </summary>
        public KeyValuePair<OperationResult, OperationData> Undo(IExecutionContext context, ObjectOperation undoOpInfo)
        {
            ADUCMenuExtension.GetLogger().Trace("Undo Execute>>");
            OperationData opData = new OperationData
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };

            KeyValuePair<OperationResult, OperationData> policyResult = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), opData);

            //const status - success by default, it should be changed in case of some failure
            policyResult.Key.Status = ExecutionResult.Success;

            #region update attributes
            var undoAttrAction = new OpAction()
            {
                ActionName = ActionUndoAttributeUpdate,
                Result = ActionResult.Success
            };

            var undoReplaceManagerAction = new OpAction()
            {
                ActionName = ActionUndoReplaceManager,
                ActionDisplay = Resources.PolicyStep_GeneralReplaceManager,
                Result = ActionResult.Success
            };

            // The flag becomes true when at least one recorded group has no error.
            bool undoReplaceManager = false;
            List<GroupMemberInfo> groupMembers = new List<GroupMemberInfo>();
            OpAction replaceManagerAction = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects, ActionReplaceManager);
            if (replaceManagerAction != null)
            {
                var details = replaceManagerAction.Details as GroupMembersDetails;
                // A missing replaceManager action, missing details or an empty record list all
                // lead to the skipped branch below.
                if (details != null && details.Records != null && details.Records.Count > 0)
                {
                    groupMembers = details.Records;
                    foreach (var item in groupMembers)
                    {
                        if (!item.HasError)
                        {
                            undoReplaceManager = true;
                        }
                    }
                }
            }
            if (groupMembers.Count > 0 && undoReplaceManager)
            {
                try
                {
                    ADOperationsMgr adOprMgr = new ADOperationsMgr(context.ConnectionManager);
                    // All recorded groups are passed, including those that had errors; for
                    // example, records [A ok, B failed] send both A and B.
                    var replaceResults = adOprMgr.SetManagerOnGroups(context.ObjectAdsPath, groupMembers);
                    var details = new GroupMembersDetails
                    {
                        Records = new List<GroupMemberInfo>()
                    };

                    // If SetManagerOnGroups returns no records, the action keeps its default
                    // Success result and the overall status is left as it is.
                    if (replaceResults.Count > 0)
                    {
                        bool hasError = false;
                        foreach (var item in replaceResults)
                        {
                            if (item.HasError)
                            {
                                hasError = true;
                            }
                            details.Records.Add(item);
                        }

                        undoReplaceManagerAction.Details = details;

                        if (hasError)
                        {
                            undoReplaceManagerAction.OperationError = "ManagedBy was not updated on one or more groups";
                            undoReplaceManagerAction.Result = ActionResult.Failed;
                            policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, false);
                        }
                        else
                        {
                            policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, true);
                        }
                        undoReplaceManagerAction.NewVal = String.Empty;
                        undoReplaceManagerAction.OldVal = String.Empty;
                    }

                    ADUCMenuExtension.GetLogger().Info(String.Format("[Replace Manager] Result: {0}", policyResult.Key.Status));
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("[Replace Manager] Result: |", ex);
                    string errorString = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error(String.Format("Details:{0}", errorString));
                    policyResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyResult.Key.Status, false);
                    undoReplaceManagerAction.Result = ActionResult.Failed;
                    undoReplaceManagerAction.NewVal = String.Empty;
                    undoReplaceManagerAction.OldVal = String.Empty;
                    undoReplaceManagerAction.OperationError = errorString;
                }
            }
            else
            {
                // No Update
                undoReplaceManagerAction.Result = ActionResult.Skiped;
                undoReplaceManagerAction.NewVal = Resources.Report_NoChange;
                undoReplaceManagerAction.OldVal = String.Empty;
            }
            // The undo manager action is added first, which gives the same order that Execute
            // uses.
            opData.ArrObjects.Add(undoReplaceManagerAction);

            // A record without an updateAttributes action leaves attrUndoInfos null, so the
            // attribute step is reported as skipped.
            AttrUpdateInfos attrUndoInfos = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects, ActionAttributeUpdate)?.Details as AttrUpdateInfos;

            ADUCMenuExtension.GetLogger().Trace("attrUndoInfos: {0}", (attrUndoInfos != null && attrUndoInfos.AttrsRecords != null) ? attrUndoInfos.AttrsRecords.Count.ToString() : "null");


            // The attribute undo is skipped whenever the original run's overall status was Failed,
            // even if its attribute step itself succeeded.
            if (undoOpInfo.Header.Result.Status != ExecutionResult.Failed && attrUndoInfos != null && attrUndoInfos.AttrsRecords != null && attrUndoInfos.AttrsRecords.Count > 0)
            {
                var arrAttr = new List<string>();

                List<AttrValues> attrValues = new List<AttrValues>();

                IDictionary<string, AttrValues> origAttrValues = new Dictionary<string, AttrValues>();

                try
                {
                    var attrsSpec = context.ConnectionManager.GetSchemaHelper().GetDisplaySpec(context.ObjectClass);

                    AttrUpdateInfos updInfos = new AttrUpdateInfos
                    {
                        AttrsRecords = new List<AttrUpdateInfo>(),
                        AttrsDisplayRecords = new List<AttrDisplInfo>()
                    };

                    // Only the saved old values matter here. Each one supplies both the attribute
                    // name to re-read and the value to restore.
                    foreach (AttrUpdateInfo item in attrUndoInfos.AttrsRecords)
                    {
                        arrAttr.Add(item.OldValue.LdapAttrname);
                        attrValues.Add(item.OldValue);
                    }
                    using (DirectoryEntry resultEntry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                    {
                        #region Read Object Attributes
                        try
                        {
                            string[] arrAttrStr = arrAttr.ToArray();
                            // The current directory values are read only for the report. In this
                            // method, oldVal is the value before undo and newVal is the saved
                            // value being restored.
                            resultEntry.RefreshCache(arrAttrStr);

                            foreach (string attr in arrAttrStr)
                            {
                                origAttrValues[attr] = new AttrValues(attr, resultEntry.Properties[attr].Value);
                            }
                        }
                        catch (Exception)
                        {
                            // The original exception is dropped without logging; the outer catch
                            // reports only the resource message.
                            throw new Exception(Resources.FailedToReadObjectProperties);
                        }
                        #endregion

                        using (DirectoryEntry objADEntry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                        {
                            foreach (AttrValues item in attrValues)
                            {
                                AttrValues origAttrValue = null;
                                if (origAttrValues.ContainsKey(item.LdapAttrname))
                                {
                                    origAttrValue = origAttrValues[item.LdapAttrname];
                                }

                                string ruleDisplayName = attrsSpec.ContainsKey(item.LdapAttrname) ? $"{attrsSpec[item.LdapAttrname]} ({item.LdapAttrname})" : item.LdapAttrname;

                                string oldVal = GetPrintableAttrValue(origAttrValue);
                                ADUCMenuExtension.GetLogger().Trace("oldVal: {0}", oldVal);
                                ADUCMenuExtension.GetLogger().Trace("NetAttrType: {0}", item.NetAttrType);
                                string newVal = GetPrintableAttrValue(item);
                                ADUCMenuExtension.GetLogger().Trace("newVal: {0}", newVal);

                                //https://technet.microsoft.com/en-us/library/aa996318(v=exchg.65).aspx
                                //If this attribute (msExchHideFromAddressLists) is not populated on the object, that object will not be hidden from any address lists. 

                                if (String.Compare(item.LdapAttrname, "msExchHideFromAddressLists", StringComparison.OrdinalIgnoreCase) == 0 && item.NetAttrType == NetAttrTypes.Unknwown)
                                {

                                    // When the saved hide flag had type Unknwown, the attribute is
                                    // set to false instead of being cleared, and the report shows
                                    // "false" as the new value.
                                    updInfos.AttrsRecords.Add(new AttrUpdateInfo(origAttrValue, item));

                                    updInfos.AttrsDisplayRecords.Add(new AttrDisplInfo(ruleDisplayName, oldVal, "false"));

                                    objADEntry.Properties[item.LdapAttrname].Value = false;
                                    continue;
                                }

                                updInfos.AttrsRecords.Add(new AttrUpdateInfo(origAttrValue, item));

                                updInfos.AttrsDisplayRecords.Add(new AttrDisplInfo(ruleDisplayName, oldVal, newVal));

                                // A saved value with a known type and values is written back. A
                                // known type with null ArrObjects, or any other Unknwown type,
                                // clears the attribute instead.
                                if (item.NetAttrType != NetAttrTypes.Unknwown)
                                {
                                    if (item.ArrObjects != null)
                                    {
                                        objADEntry.Properties[item.LdapAttrname].Value = item.GetValue();
                                    }
                                    else
                                    {
                                        objADEntry.Properties[item.LdapAttrname].Clear();
                                    }
                                }
                                else
                                {
                                    objADEntry.Properties[item.LdapAttrname].Clear();
                                }
                            }
                            ADUCMenuExtension.GetLogger().Trace("Commit");
                            // As in Execute, every restore is sent in one commit. An earlier
                            // exception leaves the object unchanged.
                            objADEntry.CommitChanges();
                            ADUCMenuExtension.GetLogger().Trace("Success");
                            undoAttrAction.Result = ActionResult.Success;
                            undoAttrAction.NewVal = String.Empty;
                            undoAttrAction.OldVal = String.Empty;
                            undoAttrAction.Details = updInfos;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorString = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error("Can't update object properties DN: {0}, Error:{1}", context.ObjectAdsPath, errorString);
                    undoAttrAction.Result = ActionResult.Failed;
                    undoAttrAction.NewVal = String.Empty;
                    undoAttrAction.OldVal = String.Empty;
                    undoAttrAction.OperationError = errorString;
                    // Any failure in reading, writing or committing marks the attribute undo as
                    // failed and sets the overall status to Failed directly.
                    policyResult.Key.Status = ExecutionResult.Failed;
                }
            }
            else
            {
                // No Update
                undoAttrAction.Result = ActionResult.Skiped;
                undoAttrAction.NewVal = Resources.Report_NoChange;
                undoAttrAction.OldVal = String.Empty;
            }
            #endregion

            // The attribute undo action is always added after the manager one, whether it
            // succeeded, failed or was skipped.
            opData.ArrObjects.Add(undoAttrAction);
            ADUCMenuExtension.GetLogger().Trace("Undo Execute<<");
            return policyResult;
        }
        #endregion
    }
}
