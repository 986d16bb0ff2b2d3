/*
 * Acts as the view model for one attribute policy section, wrapping an AttributePolicySectionData.
 * It lists the section's scope definitions as AttrPolicyDef items in AttrPolicyDefs. For the
 * selected scope it builds AttrPropDef rows, one per distinct form-field label, from the actions
 * that scope covers. Setting SelScopeItem runs BuildPropsList, which fills AttrsDefs and the
 * label-to-ids map AttrsDefsDublicates. Modify and ModifyMulti then open settings dialogs and
 * write the returned details to the rows and to the scope's AttributesInfo, for every property id
 * sharing the edited row's label. Scope add, edit, delete and reorder change AttrPolicyDefs and
 * the model's AttributePolicyDefinition list together, keeping them aligned by index, while busy
 * state and membership-rule calls go to the constructor's parent.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Linq;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.Controls;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// DataGridSelectedItems comes from IDataGridSelectedItems and is the list that
    /// single-selection mode reads. IMembershipTusteeParent lets child items call back into this
    /// object, and most of those calls are passed on to the parent.
    /// </summary>
    public class PSAttrPolicyItem : PSMembershipRuleItem, IDataGridSelectedItems, IMembershipTusteeParent
    {
        /// <summary>
        /// Set from the constructor, which reads its ParentVM, so it must not be null. The members
        /// in the local forwards region call it without a null check.
        /// </summary>
        private IMembershipTusteeParent _lmembershipTusteeParent = null;
        /// <summary>
        /// The model being edited. Name, trustee flag, scope and attribute changes are written
        /// straight into it, and no separate copy is kept.
        /// </summary>
        private AttributePolicySectionData _attrPolicyDef;
        public AttributePolicySectionData AttrPolicyDef { get { return _attrPolicyDef; } }

        public string Name
        {
            get { return _attrPolicyDef.Name; }
            set
            {
                // Only a real change updates the model, refreshes the parent's save command and
                // raises a notification, so assigning the same text again does nothing.
                if (_attrPolicyDef.Name != value)
                {
                    _attrPolicyDef.Name = value;
                    // Only a parent of type AttributeAdapterWQAdminUnit has its save command
                    // refreshed after a rename; other parent types are only notified through
                    // Notify below.
                    if (_lmembershipTusteeParent != null && _lmembershipTusteeParent is AttributeAdapterWQAdminUnit)
                    {
                        ((AttributeAdapterWQAdminUnit)_lmembershipTusteeParent).UpdateSaveCommand();
                    }
                    Notify("");
                }
            }
        }

        public string ExpandSectionName
        {
            get
            {
                // A null, empty or whitespace-only name falls back to a resource prompt, so the
                // section header shows a prompt rather than blank text.
                if (!string.IsNullOrWhiteSpace(_attrPolicyDef.Name))
                {
                    return _attrPolicyDef.Name;
                }
                return Properties.Resources.Specifypolicyname;
            }
        }

        public bool UseTrusteesRule
        {
            get { return _attrPolicyDef.UseTrusteesRule; }
            set
            {
                // There is no change check here, so every assignment writes the model and raises a
                // notification, even with the same value.
                _attrPolicyDef.UseTrusteesRule = value;
                Notify("");
            }
        }

        /// <summary>
        /// Rows selected in the grid in single-selection mode. CanShowModifyCommand and Modify
        /// require exactly one entry here, and DataGridSelectedItems replaces the whole list.
        /// </summary>
        private IList _selectedItems = new ArrayList();
        /// <summary>
        /// Comma-separated property ids whose policy controls the settings dialogs open disabled.
        /// It is split once per instance into _disabledPropertiesArray. An id listed twice is
        /// harmless because the array is only searched with Contains, and ids that are also in
        /// _azureAUselectProperties can be re-enabled by Modify.
        /// </summary>
        private const string _unsupportedProperties = "CanonicalName,CSVFileType,MemberOfData,CreateIn,CreateIn.DisplayName,SamAccountNameDomain,ManagerObj,AccountExpire.Flag,AccountExpire.Date,AccountExpireOption,NewAccountExpireDateRO,NewAccountExpireDate,proxyAddressesData,JoinToDomainObj,DeliveryRestrictList,DeliveryRestrictListReject,MailboxDelegationSendAs,MailboxDelegationSendonBehalf,MailboxDelegationFullAccess,MailBoxInfo.ServerName,MailBoxInfo.DatabaseName,MailBoxInfo.MailLastLogon,MailBoxInfo.MailBoxUsage,OOFMode,OOFStartDate,OOFStartTime,OFEndDate,OOFEndTime,OOFOutsideMode,ForwardAddressObjOnPrem,ForwardAddressObjCloud,BookingDelegation,MembersData_Lookup,MembersData,MoveTo,DirectReportsData,DNSHostName,OperatingSystem,OperatingSystemVersion,OperatingSystemServicePack,AddInfo.PwdLastSet,AddInfo.PwdExpires,AddInfo.Locked,AddInfo.UnLocked,AddInfo.LastLogonTimeStamp,AddInfo.LastLogon,AddInfo.LastBadLogon,AddInfo.LogonCount,AddInfo.LogonBadPasswordCount,CoOwners,MembersData,SuspendDate,UndoSuspendDate,unixAccountEnabled,Q1,Q2,Q3,Q4,Q5,A1,A2,A3,A4,A5,UserLoginId,DelivRestrRejectSenders,DelivRestrAcceptSenders,OOFEndDate,CreateGroupIn,LicenseQuotasEnable,LicenseQuotasData";
        private readonly string[] _disabledPropertiesArray;
        /// <summary>
        /// Property ids for which Modify checks the sources of the scope's actions. When every
        /// found action comes from Office365Ext, these ids open AttributePolicyAzureAUSettingsDlg
        /// and the disabling from _unsupportedProperties is lifted. ModifyMulti also uses this list
        /// when computing the disable flag it passes for each id.
        /// </summary>
        private static string[] _azureAUselectProperties = new string[] { "MailboxDelegationSendAs", "MailboxDelegationSendonBehalf", "GroupModerators", "SendersIgnoreApproval", "DeliveryRestrictList",
            "ForwardAddressObjCloud", "MailboxDelegationFullAccess", "DelivRestrAcceptSenders", "DelivRestrRejectSenders", "BookingDelegation","MembersData","ManagerObj","CoOwners","AzureAdminUnit","AzureAdminUnits", "GroupObj","MemberOfData" };

        public static string[] AzureAUselectPropertiesArray { get { return _azureAUselectProperties; } }

        private bool _isExpandedSection;
        public bool IsExpandedSection
        {
            get { return _isExpandedSection; }
            set
            {
                _isExpandedSection = value;
                base.Notify((System.Linq.Expressions.Expression<Func<object>>)(() => IsExpandedSection));
            }
        }

        /// <summary>
        /// Creates one AttrPolicyDef per model definition, in model order, so AttrPolicyDefs[i]
        /// always wraps AttributePolicyDefinition[i] after loading. UpPS, DownPS and DoModifyScope
        /// depend on this index alignment. With no model it only raises a notification.
        /// </summary>
        private void FillList()
        {
            if (AttrPolicyDef != null)
            {
                foreach (var item in AttrPolicyDef.AttributePolicyDefinition)
                {
                    AttrPolicyDefs.Add(new AttrPolicyDef(GetPolicyHelper(), item));
                }
            }
            Notify("");
        }

        /// <summary>
        /// The model is stored and both collections are created before FillList, which reads them.
        /// No scope is selected yet, so AttrsDefs stays empty until SelScopeItem is assigned.
        /// </summary>
        public PSAttrPolicyItem(AttributePolicySectionData initRule, IMembershipTusteeParent parentGroupVm)
            : base(initRule.TrusteesRule, null, false)
        {
            // Split once per instance; Modify and ModifyMulti test item ids against the result to
            // decide whether controls start disabled.
            _disabledPropertiesArray = _unsupportedProperties.Split(',');

            _attrPolicyDef = initRule;
            _lmembershipTusteeParent = parentGroupVm;
            // The parent is kept both in the inherited MembershipTusteeParent and in the private
            // field the forwarding members use.
            MembershipTusteeParent = parentGroupVm;

            ParentVM = _lmembershipTusteeParent.ParentVM;

            AttrPolicyDefs = new MTObservableCollection<AttrPolicyDef>();
            AttrsDefs = new MTObservableCollection<AttrPropDef>();
            // Keys are form-field labels compared without case; each value holds every property id
            // that shares that label. Only BuildPropsList fills it.
            AttrsDefsDublicates = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            FillList();
        }

        /// <summary>
        /// In multi-select mode the command is enabled when any row in AttrsDefs is checked,
        /// including rows the filter hides. In single mode it needs exactly one grid selection.
        /// Example: three checked rows in multi mode enable it, and Modify then routes to
        /// ModifyMulti.
        /// </summary>
        private bool CanShowModifyCommand()
        {

            if (_enableMultiSeclect)
            {
                bool res = false;
                if (AttrsDefs != null)
                {
                    foreach (var item in AttrsDefs)
                    {
                        if (item.IsSelected)
                        {
                            res = true;
                            break;
                        }
                    }
                }

                return res;
            }
            return _selectedItems.Count == 1;
        }



        public ICommand DblClickMultiMode
        {
            get
            {
                return new RCommand(() =>
                {
                    int cnt = _selectedItems.Count;

                    return;
                }, () => { return true; });

            }
        }

        /// <summary>
        /// Runs Modify, with CanShowModifyCommand deciding whether the command can execute.
        /// </summary>
        public ICommand ModifyPolicy
        {
            get
            {
                return new RCommand(Modify, CanShowModifyCommand);
            }
        }



        /// <summary>
        /// Reports whether the details carry no setting at all. The three flags must each be null
        /// or false, and every other checked field must be null. Example: IsReadOnly false with
        /// everything else null gives true, while IsHidden true or any non-null Mask gives false.
        /// Callers remove the attribute's entry rather than store details for which this returns
        /// true. pol must not be null.
        /// </summary>
        private static bool IsEmptyPolicy(AttributePolicyDetails pol)

        {

            if (pol.IsReadOnly != null
                && pol.IsReadOnly != false)
                return false;

            if (pol.IsHidden != null
                && pol.IsHidden != false)
                return false;

            if (pol.IsRequired != null
                && pol.IsRequired != false)
                return false;

            if (pol.MinValue != null)
                return false;

            if (pol.MaxValue != null)
                return false;

            if (pol.Mask != null)
                return false;

            if (pol.DefaultValue != null)
                return false;

            if (pol.OvrLabel != null)
                return false;

            if (pol.Generation != null)
                return false;

            if (pol.PossibleValues != null)
                return false;

            if (pol.AltGenerationPolicy != null)
                return false;
            if (pol.CustomPolicy != null)
                return false;
            return true;

        }

        /// <summary>
        /// Applies one dialog's settings to every checked row and to every property id grouped
        /// under each row's label. It needs a selected scope whose model definition is found by id;
        /// otherwise it returns before any dialog opens. Cancelling the dialog leaves the rule and
        /// the rows unchanged.
        /// </summary>
        private void ModifyMulti()
        {
            if (SelScopeItem == null)
                return;

            // get teh rule in the list
            AttributePolicyDefinition rule = AttrPolicyDef.AttributePolicyDefinition.Find(z => z.Id == SelScopeItem.Id);
            if (rule == null)
                return;

            if (AttrsDefs == null)
                return;

            Window dlg = new AttributePolicySettingsMultiDlg();

            // The ids of the checked rows, compared without case, are handed to the multi-settings
            // view model.
            HashSet<string> lSelectedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (AttrsDefs != null)
            {
                foreach (var item in AttrsDefs)
                {
                    if (item.IsSelected)
                    {
                        lSelectedAttributes.Add(item.Id);
                    }
                }
            }

            AttributePolicySettingsMultiViewModel viewModel_;
            bool lActionsSP = false;
            // With explicit actions, each action id is looked up in the rules cache. The flag ends
            // true only when at least one found action comes from Office365Ext and no found action
            // comes from another source; actions not in the cache are ignored. Example: {A from
            // Office365Ext, B not cached} gives true, and adding C from another source gives
            // false. With AllActions or an empty action list the flag stays false.
            if (!rule.AllActions)
            {
                bool lNotOff = true;
                bool lIsAzureSPSupportedAct = false;
                List<PSQueryPolicyRule> AllRulesCache = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);
                foreach (var lAction in rule.Actions)
                {
                    var find = AllRulesCache.Find(z => z.RuleId == lAction);
                    if (find != null)
                    {
                        if (find.SourceExtId == "Office365Ext")
                        {
                            lIsAzureSPSupportedAct = true;
                        }
                        else
                        {
                            lNotOff = false;
                        }
                    }
                }
                lActionsSP = (lIsAzureSPSupportedAct & lNotOff);
            }
            // The flag decides whether the dialog offers the Azure picker with an all option.
            // Policy controls start enabled here, unlike in Modify, where restricted ids can start
            // disabled.
            viewModel_ = new AttributePolicySettingsMultiViewModel(dlg, ParentVM, lSelectedAttributes)
            {
                EnablePolicyControls = true,
                ShowAzurePikerSelectorWithAllOption = lActionsSP
            };
            dlg.DataContext = viewModel_;
            dlg.Owner = ParentVM.Hwnd;

            var yn = dlg.ShowDialog();
            // Anything but an OK result leaves the rule and the rows untouched.
            if (yn != true)
            {
                return;
            }


            // For each checked row, every id in its label group loses its rule entry, and every
            // row with that id has its data cleared. The entry is found ignoring case and then
            // removed by its exact stored id.
            if (viewModel_.DoClearPolicy)
            {
                foreach (var item in AttrsDefs)
                {
                    if (item.IsSelected)
                    {
                        var lname = item.Name;
                        if (AttrsDefsDublicates.ContainsKey(lname))
                        {
                            foreach (var xId in AttrsDefsDublicates[lname])
                            {
                                var fnd = rule.AttributesInfo.Find(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                                if (fnd != null)
                                {
                                    rule.AttributesInfo.RemoveAll(p => p.PropertyId == fnd.PropertyId);
                                    fnd.PolicyDetails = null;
                                }

                                foreach (var item_1 in AttrsDefs)
                                {
                                    if (item_1.Id == xId)
                                    {
                                        item_1.SetData(null);
                                    }
                                }
                                SelScopeItem.Update();
                            }
                        }

                    }
                }
            }
            else
            {
                // Merges the dialog result per id: an existing rule entry is updated or removed,
                // and an id with no entry is added when the result is not empty.
                foreach (var item in AttrsDefs)
                {
                    if (item.IsSelected)
                    {
                        var lname = item.Name;
                        if (AttrsDefsDublicates.ContainsKey(lname))
                        {

                            foreach (var xId in AttrsDefsDublicates[lname])
                            {
                                // When more than one entry matches the id ignoring case, the
                                // entries whose id equals xId exactly are removed. If all
                                // duplicates share that casing, none remain and the add branch
                                // below runs for this id.
                                var lf = rule.AttributesInfo.FindAll(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                                if (lf != null)
                                {
                                    if (lf.Count > 1)
                                    {
                                        rule.AttributesInfo.RemoveAll(p => p.PropertyId == xId);
                                    }
                                }

                                var fnd = rule.AttributesInfo.Find(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                                if (fnd != null)
                                {
                                    // The stored details, the checked row's id and whether that id
                                    // is in either restricted list are passed to the view model.
                                    // The details it returns are what gets stored for xId.
                                    var cdetails = viewModel_.GetAttributePolicyDetails(fnd.PolicyDetails, item.Id, _disabledPropertiesArray.Contains(item.Id) || AzureAUselectPropertiesArray.Contains(item.Id));
                                    // An empty result removes the entry and clears matching rows
                                    // instead of storing empty details, then moves on to the next
                                    // id.
                                    if (IsEmptyPolicy(cdetails))
                                    {
                                        rule.AttributesInfo.RemoveAll(p => p.PropertyId == fnd.PropertyId);
                                        fnd.PolicyDetails = null;
                                        foreach (var item_1 in AttrsDefs)
                                        {
                                            if (item_1.Id == xId)
                                            {
                                                item_1.SetData(null);
                                            }
                                        }
                                        SelScopeItem.Update();
                                        continue;
                                    }

                                    // The rule entry receives the returned object itself, while
                                    // each matching row receives the result of ObjectCopier.Clone
                                    // on it.
                                    fnd.PolicyDetails = cdetails;
                                    foreach (var item_1 in AttrsDefs)
                                    {
                                        if (item_1.Id == xId)
                                        {
                                            var attrdata_1 = item_1.GetData();
                                            if (attrdata_1 == null)
                                            {
                                                // A row without data gets a new info object whose
                                                // PropertyId is the checked row's id, not xId.
                                                attrdata_1 = new AttributePolicyInfo
                                                {
                                                    PropertyId = item.Id,
                                                    PolicyDetails = ObjectCopier.Clone(cdetails),
                                                    AttributeSecurity = null
                                                };
                                            }
                                            else
                                            {
                                                attrdata_1.PolicyDetails = ObjectCopier.Clone(cdetails);
                                            }
                                            item_1.SetData(attrdata_1);
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    /// otherwise add new one 


                                    var cdetails = viewModel_.GetAttributePolicyDetails(null, item.Id, _disabledPropertiesArray.Contains(item.Id) || AzureAUselectPropertiesArray.Contains(item.Id));
                                    // No rule entry exists for xId here. found_atr records whether
                                    // any row shows this id, because only the first id of a label
                                    // group gets a row.
                                    bool found_atr = false;
                                    foreach (var item_1 in AttrsDefs)
                                    {
                                        if (item_1.Id == xId)
                                        {
                                            found_atr = true;

                                            var attrdata_1 = item_1.GetData();
                                            if (attrdata_1 == null)
                                            {
                                                attrdata_1 = new AttributePolicyInfo
                                                {
                                                    PropertyId = item_1.Id,
                                                    PolicyDetails = ObjectCopier.Clone(cdetails),
                                                    AttributeSecurity = null
                                                };
                                            }

                                            // An empty result clears the row and removes any rule
                                            // entry with that exact id rather than adding one.
                                            if (IsEmptyPolicy(cdetails))
                                            {
                                                item_1.SetData(null);
                                                rule.AttributesInfo.RemoveAll(p => p.PropertyId == item_1.Id);
                                            }
                                            else
                                            {
                                                item_1.SetData(attrdata_1);
                                                // The rule entry is added only when no entry with
                                                // the exact id exists, which prevents duplicates on
                                                // repeated edits.
                                                if (rule.AttributesInfo.Find(l => l.PropertyId == item_1.Id) == null)
                                                {
                                                    rule.AttributesInfo.Add(new AttributePolicyInfo
                                                    {
                                                        PropertyId = item_1.Id,
                                                        AttributeSecurity = null,
                                                        PolicyDetails = ObjectCopier.Clone(cdetails)
                                                    }
                                                    );
                                                }

                                            }


                                        }
                                    }
                                    // Ids that share a label but have no row of their own are
                                    // written straight into the rule, unless the result is empty
                                    // or an exact entry already exists. Example: group {idA, idB}
                                    // with a row for idA only, where idB is handled here.
                                    if (!found_atr && !IsEmptyPolicy(cdetails) && rule.AttributesInfo.Find(l => l.PropertyId == xId) == null)
                                    {
                                        rule.AttributesInfo.Add(new AttributePolicyInfo
                                        {
                                            PropertyId = xId,
                                            AttributeSecurity = null,
                                            PolicyDetails = ObjectCopier.Clone(cdetails)
                                        }

                                              );

                                    }

                                }
                            }
                        }
                    }
                }

            }
            // Refreshes the scope item once more after all ids are processed.
            SelScopeItem.Update();

            // Re-notifies each checked row so its displayed policy state follows the new data,
            // then notifies this object.
            if (AttrsDefs != null)
            {
                foreach (var item in AttrsDefs)
                {
                    if (item.IsSelected)
                    {
                        item.Notify("");
                    }
                }
            }
            Notify("");
        }

        /// <summary>
        /// Edits one row's policy through a dialog chosen by the row's id and writes the result to
        /// every id in the row's label group. In multi-select mode more than one checked row hands
        /// off to ModifyMulti, and exactly one checked row is edited here.
        /// </summary>
        private void Modify()
        {
            AttrPropDef item_ = null;
            if (_enableMultiSeclect)
            {
                int selectedCount = 0;
                if (AttrsDefs != null)
                {
                    foreach (var item in AttrsDefs)
                    {
                        if (item.IsSelected)
                        { item_ = item; selectedCount = selectedCount + 1; }
                    }
                }
                if (selectedCount > 1)
                {
                    ModifyMulti();
                    return;
                }

            }
            else
            {
                // Single mode needs a selected scope and exactly one selected grid row, which
                // becomes the row to edit.
                if (SelScopeItem == null)
                    return;

                if (_selectedItems.Count != 1)
                    return;

                item_ = (AttrPropDef)_selectedItems[0];
            }

            // get teh rule in the list
            AttributePolicyDefinition rule = AttrPolicyDef.AttributePolicyDefinition.Find(z => z.Id == SelScopeItem.Id);
            if (rule == null)
                return;

            string attrName = item_.Name;
            // BuildPropsList records every row's label in this map; a label not found there means
            // nothing is edited.
            if (!AttrsDefsDublicates.ContainsKey(attrName))
                return;

            // no copy ref types are intended, direct use
            Window dlg = new AttributePolicySettingsDlg();
            if (item_.Id == "LicenseOptions")
                dlg = new AttributePolicyLicenseSettingsDlg();
            bool lActionsSP = false;
            // lActionsSP is computed only for ids in the Azure list on scopes with explicit
            // actions, using the same source rule as ModifyMulti: at least one found Office365Ext
            // action and no found action from another source.
            if (AzureAUselectPropertiesArray.Contains(item_.Id) && !rule.AllActions)
            {
                bool lNotOff = true;
                bool lIsAzureSPSupportedAct = false;
                List<PSQueryPolicyRule> AllRulesCache = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);
                foreach (var lAction in rule.Actions)
                {
                    var find = AllRulesCache.Find(z => z.RuleId == lAction);
                    if (find != null)
                    {
                        if (find.SourceExtId == "Office365Ext")
                        {
                            lIsAzureSPSupportedAct = true;
                        }
                        else
                        {
                            lNotOff = false;
                        }
                    }
                }
                lActionsSP = (lIsAzureSPSupportedAct & lNotOff);
            }
            if ((item_.Id == "AzureAdminUnit" || item_.Id == "AzureAdminUnits") | lActionsSP)
                dlg = new AttributePolicyAzureAUSettingsDlg();

            if (item_.Id == "LicenseProfiles")
                dlg = new AttributePolicyLicenseProfileSettingsDlg();

            // Example: MembersData is in both lists. On a scope whose found actions all come from
            // Office365Ext the controls stay enabled and the Azure dialog opens; otherwise the
            // controls are disabled and the default dialog opens.
            bool disableAll = _disabledPropertiesArray.Contains(item_.Id);

            if (AzureAUselectPropertiesArray.Contains(item_.Id) & lActionsSP)
            {
                disableAll = false;
            }
            // old vm
            AttributePolicySettingsViewModel viewModel = new AttributePolicySettingsViewModel(item_, dlg, ParentVM, lActionsSP)
            {
                EnablePolicyControls = !disableAll,
                EnablePolicyControlsPV = !disableAll,
                EnablePolicyControlsPVDefault = !disableAll
            };

            // This view model replaces the one above. Only the possible-values controls stay
            // enabled, and the Azure flag is forced off.
            if (item_.Id == "proxyAddressesData_AllowedTypes")
            {
                viewModel = new AttributePolicySettingsViewModel(item_, dlg, ParentVM, false)
                {
                    EnablePolicyControls = false,
                    EnablePolicyControlsPV = true,
                    EnableBasicPolicyControls = false,
                    EnablePolicyControlsPVDefault = false
                };
            }

            // Keeps the general policy controls off but enables the basic, possible-values and
            // default controls. It also sets IsHiddenNameOverride to a suffix caption.
            if (item_.Id == "proxyAddressesData_Suffix")
            {
                viewModel = new AttributePolicySettingsViewModel(item_, dlg, ParentVM, false)
                {
                    EnablePolicyControls = false,
                    EnablePolicyControlsPV = true,
                    EnableBasicPolicyControls = true,
                    EnablePolicyControlsPVDefault = true,
                    IsHiddenNameOverride = "Restrict to these suffixes"
                };
            }
            // Password gets its own dialog and view model. disableAll still applies, and the
            // dialog is also assigned to the view model's Hwnd.
            if (item_.Id == "Password")
            {
                dlg = new AttributePasswordPolicySettingsDlg();
                viewModel = new AttributePasswordPolicySettingsViewModel(item_, dlg, ParentVM)
                {
                    EnablePolicyControls = !disableAll,
                    Hwnd = dlg
                };
            }

            // The dialog is bound to whichever view model survived the overrides above and is
            // owned by the parent window.
            dlg.DataContext = viewModel;
            dlg.Owner = ParentVM.Hwnd;

            var yn = dlg.ShowDialog();
            if (yn != true)
            {
                return;
            }


            // Details are read once. Rule entries receive this object, and rows receive the result
            // of ObjectCopier.Clone on it.
            var attrdataa = viewModel.GetAttributePolicyDetails();

            // An explicit clear or an empty result removes the policy for every id in the row's
            // label group and clears the matching rows.
            if (viewModel.DoClearPolicy || IsEmptyPolicy(attrdataa))
            {
                foreach (var xId in AttrsDefsDublicates[attrName])
                {
                    var fnd = rule.AttributesInfo.Find(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                    if (fnd != null)
                    {
                        rule.AttributesInfo.RemoveAll(p => p.PropertyId == fnd.PropertyId);
                        fnd.PolicyDetails = null;
                    }

                    foreach (var item_1 in AttrsDefs)
                    {
                        if (item_1.Id == xId)
                        {
                            item_1.SetData(null);
                        }
                    }
                    SelScopeItem.Update();

                }
            }
            else
            {



                // This is the same per-id merge as in ModifyMulti, but one result serves every id
                // and there is no per-id emptiness check, because the empty case is handled above.
                foreach (var xId in AttrsDefsDublicates[attrName])
                {
                    var lf = rule.AttributesInfo.FindAll(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                    if (lf != null)
                    {
                        if (lf.Count > 1)
                        {
                            // Entries whose id equals xId exactly are dropped when more than one
                            // matches ignoring case, so those ids are rebuilt by the add branch.
                            rule.AttributesInfo.RemoveAll(p => p.PropertyId == xId);
                        }
                    }

                    var fnd = rule.AttributesInfo.Find(z => String.Compare(z.PropertyId, xId, StringComparison.OrdinalIgnoreCase) == 0);
                    if (fnd != null)
                    {
                        fnd.PolicyDetails = attrdataa;
                        foreach (var item_1 in AttrsDefs)
                        {
                            if (item_1.Id == xId)
                            {
                                var attrdata_1 = item_1.GetData();
                                if (attrdata_1 == null)
                                {
                                    // A row without data gets an info object whose PropertyId is
                                    // the edited row's id.
                                    attrdata_1 = new AttributePolicyInfo
                                    {
                                        PropertyId = item_.Id,
                                        PolicyDetails = ObjectCopier.Clone(attrdataa),
                                        AttributeSecurity = null
                                    };
                                }
                                else
                                {
                                    attrdata_1.PolicyDetails = ObjectCopier.Clone(attrdataa);
                                }
                                item_1.SetData(attrdata_1);
                                continue;
                            }
                        }
                    }
                    else
                    {
                        /// otherwise add new one 



                        bool found_atr = false;
                        // Only the first id of a label group has a row; found_atr tells whether
                        // this id had one.
                        foreach (var item_1 in AttrsDefs)
                        {
                            if (item_1.Id == xId)
                            {
                                found_atr = true;

                                var attrdata_1 = item_1.GetData();
                                if (attrdata_1 == null)
                                {
                                    attrdata_1 = new AttributePolicyInfo
                                    {
                                        PropertyId = item_1.Id,
                                        PolicyDetails = ObjectCopier.Clone(attrdataa),
                                        AttributeSecurity = null
                                    };
                                }

                                item_1.SetData(attrdata_1);
                                if (rule.AttributesInfo.Find(l => l.PropertyId == item_1.Id) == null)
                                {
                                    rule.AttributesInfo.Add(new AttributePolicyInfo
                                    {
                                        PropertyId = item_1.Id,
                                        AttributeSecurity = null,
                                        PolicyDetails = ObjectCopier.Clone(attrdataa)
                                    }
                                    );
                                }


                            }
                        }
                        // Ids without a row are added straight to the rule when no exact entry
                        // exists yet.
                        if (!found_atr && rule.AttributesInfo.Find(l => l.PropertyId == xId) == null)
                        {
                            rule.AttributesInfo.Add(new AttributePolicyInfo
                            {
                                PropertyId = xId,
                                AttributeSecurity = null,
                                PolicyDetails = ObjectCopier.Clone(attrdataa)
                            }

                                  );

                        }

                    }
                }
            }

            // The single selected grid row is re-notified so it shows the new state, then this
            // object is notified.
            SelScopeItem.Update();
            if (_selectedItems.Count == 1)
            {
                AttrPropDef item_1 = (AttrPropDef)_selectedItems[0];
                item_1.Notify("");
            }
            Notify("");
        }

        public string LabelForAttrsSection
        {
            get
            {
                if (SelScopeItem != null)
                {
                    // Example: admin units "Sales", views "All" and actions "Create" produce
                    // "Attribute policy settings for: Sales | All | Create".
                    return String.Format("Attribute policy settings for: {0} | {1} | {2}", SelScopeItem.AdminUnits, SelScopeItem.Views, SelScopeItem.Actions);
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        #region Scope managment
        public ICommand AddScope
        {
            get
            {
                return new RCommand(DoAddScope, CanAddScope);
            }
        }

        public ICommand DeleteScope
        {
            get
            {
                return new RCommand(DoDeleteScope, CanDoDeleteScope);
            }
        }

        public ICommand ModifyScope
        {
            get
            {
                return new RCommand(DoModifyScope, CanModifyScope);
            }
        }

        /// <summary>
        /// Swaps the selected scope with the one above it in both AttrPolicyDefs and the model list
        /// at the same indexes, which keeps the two lists aligned. Example: a selection at index 2
        /// swaps with index 1 and stays selected at 1. The guard rejects a missing selection, fewer
        /// than two scopes, the first item and busy state.
        /// </summary>
        private void UpPS()
        {
            if (SelScopeItem == null ||
                AttrPolicyDefs == null || AttrPolicyDefs.Count < 2
                || SelScopeItem == AttrPolicyDefs[0] || IsBusy)
                return;

            int index = AttrPolicyDefs.IndexOf(SelScopeItem);
            int new_index = Math.Max(index - 1, 0);

            // update UI
            AttrPolicyDef tmp = AttrPolicyDefs[new_index];
            AttrPolicyDefs[new_index] = SelScopeItem;
            AttrPolicyDefs[index] = tmp;
            // Assigning SelScopeItem rebuilds the attribute rows and raises the selection
            // notifications.
            SelScopeItem = AttrPolicyDefs[new_index];
            // update data model
            var z1 = AttrPolicyDef.AttributePolicyDefinition[index];
            var z2 = AttrPolicyDef.AttributePolicyDefinition[new_index];
            AttrPolicyDef.AttributePolicyDefinition[new_index] = z1;
            AttrPolicyDef.AttributePolicyDefinition[index] = z2;
            Notify("");
        }

        /// <summary>
        /// Mirror of UpPS. Example: with three scopes, a selection at index 1 swaps with index 2 in
        /// both lists and stays selected. The guard rejects the last item.
        /// </summary>
        private void DownPS()
        {
            if (SelScopeItem == null ||
                AttrPolicyDefs == null || AttrPolicyDefs.Count < 2
                || SelScopeItem == AttrPolicyDefs[AttrPolicyDefs.Count - 1] || IsBusy)
                return;

            int index = AttrPolicyDefs.IndexOf(SelScopeItem);
            int new_index = Math.Min(index + 1, AttrPolicyDefs.Count - 1);

            // update UI
            AttrPolicyDef tmp = AttrPolicyDefs[new_index];
            AttrPolicyDefs[new_index] = SelScopeItem;
            AttrPolicyDefs[index] = tmp;
            SelScopeItem = AttrPolicyDefs[new_index];
            // update data model
            var z1 = AttrPolicyDef.AttributePolicyDefinition[index];
            var z2 = AttrPolicyDef.AttributePolicyDefinition[new_index];
            AttrPolicyDef.AttributePolicyDefinition[new_index] = z1;
            AttrPolicyDef.AttributePolicyDefinition[index] = z2;
            Notify("");
        }

        /// <summary>
        /// Uses the same conditions as the guard in UpPS, so the button is disabled exactly when
        /// UpPS would return early.
        /// </summary>
        private bool CanUpPSCommand()
        {
            return (SelScopeItem != null &&
                AttrPolicyDefs != null && AttrPolicyDefs.Count >= 2
                && SelScopeItem != AttrPolicyDefs[0] && !IsBusy);
        }

        /// <summary>
        /// Uses the same conditions as the guard in DownPS, so the button is disabled exactly when
        /// DownPS would return early.
        /// </summary>
        private bool CanDownPSCommand()
        {
            return (SelScopeItem != null &&
                AttrPolicyDefs != null && AttrPolicyDefs.Count >= 2
                && SelScopeItem != AttrPolicyDefs[AttrPolicyDefs.Count - 1] && !IsBusy);
        }

        public ICommand UpPSCommand
        {
            get
            {
                return new RCommand(UpPS, CanUpPSCommand);
            }
        }

        public ICommand DownPSCCommand
        {
            get
            {
                return new RCommand(DownPS, CanDownPSCommand);
            }
        }

        /// <summary>
        /// Enabled only with a scope selected and the parent not busy.
        /// </summary>
        public bool CanModifyScope()
        {
            if (SelScopeItem == null)
                return false;
            return !IsBusy;
        }

        /// <summary>
        /// Edits the selected scope's admin units, views and actions through a dialog. On OK it
        /// replaces the scope in both lists at its position and removes attribute settings for
        /// property ids the edited scope no longer exposes.
        /// </summary>
        void DoModifyScope()
        {
            if (SelScopeItem == null)
                return;

            // get teh rule in the list
            AttributePolicyDefinition rule = AttrPolicyDef.AttributePolicyDefinition.Find(z => z.Id == SelScopeItem.Id);
            if (rule == null)
                return;

            // Records which property ids had settings before the edit, so the ones that drop out
            // of scope can be found afterwards.
            HashSet<string> lSelectedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rule.AttributesInfo != null && rule.AttributesInfo.Any())
            {
                foreach (var item in rule.AttributesInfo)
                {
                    lSelectedAttributes.Add(item.PropertyId);
                }
            }

            // no copy ref types are intended, direct use
            ActionsScopeSelectionDlg dlg = new ActionsScopeSelectionDlg();
            // old vm
            ActionsScopeSelectionViewModel viewModel = new ActionsScopeSelectionViewModel(GetPolicyHelper(), ParentVM, dlg, true, ObjectCopier.Clone(rule));
            dlg.DataContext = viewModel;
            dlg.Owner = ParentVM.Hwnd;

            var yn = dlg.ShowDialog();
            if (yn != true)
            {
                return;
            }
            var rulep = viewModel.GetAttributePolicyDefinition();
            // Order is set to the number of scopes, as DoAddScope does for a new scope.
            rulep.Order = AttrPolicyDefs.Count;
            int indexa = AttrPolicyDefs.IndexOf(SelScopeItem);
            AttrPolicyDefs[indexa] = new AttrPolicyDef(GetPolicyHelper(), rulep);
            // SelScopeItem still refers to the old item here, so its Id finds the model entry that
            // rulep replaces.
            int indext = AttrPolicyDef.AttributePolicyDefinition.FindIndex(z => z.Id == SelScopeItem.Id);
            if (indext != -1)
            {
                AttrPolicyDef.AttributePolicyDefinition[indext] = rulep;
            }
            // Rebuilding the rows for the edited scope refills AttrsDefsDublicates with every
            // property id the new scope exposes.
            BuildPropsList(AttrPolicyDefs[indexa]);

            // new items
            var lOldPropIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lNewPropIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AttrsDefsDublicates)
            {
                foreach (var item_1 in item.Value)
                {
                    lOldPropIDs.Add(item_1);
                }
            }
            foreach (var item in lSelectedAttributes)
            {
                if (!lOldPropIDs.Contains(item))
                {
                    lNewPropIDs.Add(item);
                }
            }
            //remove attributes
            if (lNewPropIDs.Count > 0 && rulep.AttributesInfo.Any())
            {
                // Removes those settings walking backwards, so RemoveAt does not shift entries not
                // yet visited. The scope is then rewrapped and stored again.
                for (int i = rulep.AttributesInfo.Count - 1; i >= 0; i--)
                {
                    if (lNewPropIDs.Contains(rulep.AttributesInfo[i].PropertyId))
                    {
                        rulep.AttributesInfo.RemoveAt(i);
                    }
                }
                AttrPolicyDefs[indexa] = new AttrPolicyDef(GetPolicyHelper(), rulep);
                int indext_1 = AttrPolicyDef.AttributePolicyDefinition.FindIndex(z => z.Id == SelScopeItem.Id);
                if (indext_1 != -1)
                {
                    AttrPolicyDef.AttributePolicyDefinition[indext_1] = rulep;
                }
            }
            // Selecting the rebuilt item reruns BuildPropsList on the trimmed rule, and the parent
            // is then asked to update.
            SelScopeItem = AttrPolicyDefs[indexa];
            if (_lmembershipTusteeParent != null)
            {
                _lmembershipTusteeParent.Update();
            }
        }

        /// <summary>
        /// Each read asks RootNode for the helper again; nothing is cached here.
        /// </summary>
        public AttrPolicyHelper.AttributePolicyHelprer PolHelper { get { return GetPolicyHelper(); } }

        public AttrPolicyHelper.AttributePolicyHelprer GetPolicyHelper()
        {
            return RootNode.GetPolicyHelper(false);
        }

        bool CanAddScope()
        {
            return !IsBusy;
        }

        /// <summary>
        /// A new scope gets Order equal to the count before it is added, which is its zero-based
        /// position at the end. Example: with three scopes it gets 3. It is appended to both lists
        /// so their indexes stay aligned.
        /// </summary>
        void DoAddScope()
        {
            ActionsScopeSelectionDlg dlg = new ActionsScopeSelectionDlg();
            ActionsScopeSelectionViewModel viewModel = new ActionsScopeSelectionViewModel(GetPolicyHelper(), ParentVM, dlg);
            dlg.DataContext = viewModel;
            dlg.Owner = ParentVM.Hwnd;

            var yn = dlg.ShowDialog();
            if (yn == true)
            {
                var rule = viewModel.GetAttributePolicyDefinition();
                rule.Order = AttrPolicyDefs.Count;
                AttrPolicyDefs.Add(new AttrPolicyDef(GetPolicyHelper(), rule));
                AttrPolicyDef.AttributePolicyDefinition.Add(rule);
                if (_lmembershipTusteeParent != null)
                {
                    _lmembershipTusteeParent.Update();
                }
            }
        }

        bool CanDoDeleteScope()
        {
            return (SelScopeItem != null && !IsBusy);
        }

        /// <summary>
        /// The id is captured before the UI item is removed, then the matching model entry is
        /// removed too. Clearing the selection empties the attribute rows through BuildPropsList.
        /// </summary>
        void DoDeleteScope()
        {
            if (SelScopeItem != null)
            {
                Guid crit_guid = SelScopeItem.Id;
                AttrPolicyDefs.Remove(SelScopeItem);
                //remove from data model as well
                AttributePolicyDefinition rule = AttrPolicyDef.AttributePolicyDefinition.Find(z => z.Id == crit_guid);
                if (rule != null)
                {
                    AttrPolicyDef.AttributePolicyDefinition.Remove(rule);
                }
                if (_lmembershipTusteeParent != null)
                {
                    _lmembershipTusteeParent.Update();
                }
                SelScopeItem = null;
            }
        }
        /// <summary>
        /// Rebuilds AttrsDefs and AttrsDefsDublicates for a scope. It collects the form fields of
        /// every action the scope covers and makes one row per distinct label. Each row carries the
        /// scope's existing AttributePolicyInfo for its id, or null.
        /// </summary>
        private void BuildPropsList(AttrPolicyDef polDef)
        {
            if (AttrsDefs == null)
            {
                AttrsDefs = new MTObservableCollection<AttrPropDef>();
            }

            if (AttrsDefsDublicates == null)
            {
                AttrsDefsDublicates = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            }

            AttrsDefs.Clear();
            AttrsDefsDublicates.Clear();
            // With no scope the rows and map stay empty.
            if (polDef == null)
                return;
            // get teh rule in the list
            var polID = polDef.Id;
            AttributePolicyDefinition PolicyDef = AttrPolicyDef.AttributePolicyDefinition.Find(p => p.Id == polID);
            if (PolicyDef == null)
                return;

            var props = PolHelper.ActionProperties;
            var attrInfo = PolicyDef.AttributesInfo;
            if (attrInfo == null)
            { attrInfo = new List<AttributePolicyInfo>(); }

            // With AllActions, web rules are gathered from all admin units or from the scope's
            // admin units, then mapped to actions.
            if (PolicyDef.AllActions)
            {
                var lAllActions = new HashSet<Guid>();

                if (PolicyDef.AllAdminUnits)
                {
                    foreach (var labels in PolHelper.WebRulesByLabels.Values)
                    {
                        foreach (var action in labels)
                        {
                            lAllActions.Add(action);
                        }
                    }
                }
                else
                {
                    foreach (var item in PolicyDef.AdminUnit)
                    {
                        foreach (var action in PolHelper.WebRulesByLabels[item])
                        {
                            lAllActions.Add(action);
                        }
                    }
                }
                var activtyIDs = new HashSet<Guid>();
                // When the scope does not cover all web queries, its own WebQueries replace the
                // set gathered from admin units entirely.
                if (!PolicyDef.AllWebQueries)
                {

                    lAllActions = new HashSet<Guid>(PolicyDef.WebQueries);


                }

                // Each web rule contributes its actions; web rules absent from WebRulestoActions
                // add nothing.
                foreach (var item in lAllActions)
                {
                    if (PolHelper.WebRulestoActions.ContainsKey(item))
                    {
                        foreach (var actID in PolHelper.WebRulestoActions[item])
                        {
                            activtyIDs.Add(actID);
                        }
                    }

                }

                foreach (var action in props.Keys)
                {
                    if (activtyIDs.Contains(action))
                    {

                        foreach (var item in props[action].FormFields)
                        {
                            // The first field seen for a label creates the row; later fields with
                            // the same label only join its id set. Example: fields idA and idB
                            // both labelled "Department" give one row for idA and the set {idA,
                            // idB}.
                            if (!AttrsDefsDublicates.ContainsKey(item.Label))
                            {
                                AttrsDefsDublicates[item.Label] = new HashSet<string>();
                                AttrsDefsDublicates[item.Label].Add(item.Id);
                                // Existing settings are matched by id without case. A null result
                                // gives a row with no policy data.
                                var prp = attrInfo.Find(z => String.Compare(z.PropertyId, item.Id, StringComparison.OrdinalIgnoreCase) == 0);
                                AttrsDefs.Add(new AttrPropDef(prp)
                                {
                                    Id = item.Id,
                                    Name = item.Label
                                });
                            }
                            else
                            {
                                AttrsDefsDublicates[item.Label].Add(item.Id);
                            }
                        }
                    }
                }
            }
            else
            {
                // With explicit actions, only actions known to ActionProperties contribute fields;
                // unknown action ids are skipped.
                if (PolicyDef.Actions.Any())
                {
                    foreach (var item_a in PolicyDef.Actions)
                    {
                        if (props.ContainsKey(item_a))
                        {
                            foreach (var item in props[item_a].FormFields)
                            {
                                if (!AttrsDefsDublicates.ContainsKey(item.Label))
                                {
                                    AttrsDefsDublicates[item.Label] = new HashSet<string>();
                                    AttrsDefsDublicates[item.Label].Add(item.Id);
                                    var prp = attrInfo.Find(z => String.Compare(z.PropertyId, item.Id, StringComparison.OrdinalIgnoreCase) == 0);
                                    AttrsDefs.Add(new AttrPropDef(prp)
                                    {
                                        Id = item.Id,
                                        Name = item.Label
                                    });
                                }
                                else
                                {
                                    AttrsDefsDublicates[item.Label].Add(item.Id);
                                }
                            }
                        }

                    }
                }

            }

            // The view is refreshed so sorting and filtering apply to the new rows, if PropsView
            // has been created.
            if (_propsView != null)
            {
                _propsView.Refresh();
            }
        }
        public Visibility ShowLabelWhenEmpty
        {
            get
            {
                // The placeholder label shows only while no scope is selected.
                if (SelScopeItem != null)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        #endregion

        AttrPolicyDef _selScopeItem;

        public AttrPolicyDef SelScopeItem
        {
            get { return _selScopeItem; }
            // Every assignment, even of the same item, raises the three notifications and rebuilds
            // the attribute rows.
            set { _selScopeItem = value; Notify("SelScopeItem"); Notify("LabelForAttrsSection"); Notify("ShowLabelWhenEmpty"); BuildPropsList(_selScopeItem); }
        }

        public MTObservableCollection<AttrPolicyDef> AttrPolicyDefs { get; set; }
        public MTObservableCollection<AttrPropDef> AttrsDefs { get; set; }
        /// <summary>
        /// Label to property-id groups for the selected scope. Every id in a group receives the
        /// same edit.
        /// </summary>
        private Dictionary<string, HashSet<string>> AttrsDefsDublicates { get; set; }
        string _filterString = string.Empty;
        private bool _filterConfigured = false;
        private bool _isCheckedSelectAll = false;

        public string FilterString
        {
            get { return _filterString; }
            // Changing the text re-runs RulesFilter over the rows through a view refresh.
            set
            {
                _filterString = value;
                if (_propsView != null)
                {
                    _propsView.Refresh();
                }
                Notify("");
            }
        }

        public bool FilterConfigured
        {
            get { return _filterConfigured; }
            // When true, RulesFilter keeps only rows that already hold policy details.
            set
            {
                _filterConfigured = value;
                if (_propsView != null)
                {
                    _propsView.Refresh();
                }
                Notify("");
            }
        }

        public bool IsCheckedSelectAll
        {
            get { return _isCheckedSelectAll; }
            // Only rows passing the current filter are checked or unchecked, so hidden rows keep
            // their state. Example: with filter "mail", only rows whose name contains "mail"
            // change.
            set
            {
                _isCheckedSelectAll = value;
                if (AttrsDefs != null && AttrsDefs.Count > 0)
                {
                    foreach (var item in AttrsDefs)
                    {
                        if (RulesFilter(item))
                        {
                            item.IsSelected = _isCheckedSelectAll;
                            item.Notify("");
                        }
                    }
                    if (_propsView != null)
                    {
                        _propsView.Refresh();
                    }
                }
                base.Notify((System.Linq.Expressions.Expression<Func<object>>)(() => IsCheckedSelectAll));
            }
        }

        private bool _enableMultiSeclect = false;
        public bool EnableMultiSeclect
        {
            get { return _enableMultiSeclect; }
            // Switches between single-selection editing through DataGridSelectedItems and checkbox
            // editing of AttrsDefs. CanShowModifyCommand and Modify branch on this value.
            set
            {
                _enableMultiSeclect = value;
                if (_propsView != null)
                {
                    _propsView.Refresh();
                }
                Notify("");
            }
        }

        private bool _showpropertyID = false;
        public bool ShowpropertyID
        {
            get { return _showpropertyID; }
            // Controls whether RulesFilter also matches the filter text against row ids.
            set
            {
                _showpropertyID = value;
                if (_propsView != null)
                {
                    _propsView.Refresh();
                }
                Notify("ShowpropertyID");
                Notify("");
            }
        }

        public Visibility StandardPropertyGridVisibility
        {
            get
            {
                // Exactly one of the two grids is visible. Hidden, unlike Collapsed, keeps the
                // layout space of the other grid.
                if (!_enableMultiSeclect)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        public Visibility MultiplePropertyGridVisibility
        {
            get
            {
                if (_enableMultiSeclect)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        
        ICollectionView _propsView;

        /// <summary>
        /// Created on first read as the default collection view of AttrsDefs, sorted by Name
        /// ascending and filtered by RulesFilter. BuildPropsList clears AttrsDefs in place, so this
        /// view keeps tracking the same collection.
        /// </summary>
        public ICollectionView PropsView
        {
            get
            {
                if (_propsView == null)
                {
                    if (AttrsDefs == null)
                        AttrsDefs = new MTObservableCollection<AttrPropDef>();
                    _propsView = CollectionViewSource.GetDefaultView(AttrsDefs);

                    _propsView.SortDescriptions.Add(new SortDescription
                    {
                        PropertyName = "Name",
                    });

                    _propsView.Filter = RulesFilter;
                }
                return _propsView;

            }

        }

        /// <summary>
        /// With empty filter text, a row passes unless FilterConfigured is set, in which case it
        /// needs policy details. Otherwise the name must contain the text ignoring case, or the id
        /// must when ShowpropertyID is on, and FilterConfigured still adds the details requirement.
        /// Example: text "dep" with ShowpropertyID off passes a row named "Department" and rejects
        /// one whose id alone contains "dep".
        /// </summary>
        private bool RulesFilter(object item)
        {
            var z = (AttrPropDef)item;
            if (z == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_filterString))
            {
                if (!FilterConfigured)
                    return true;

                return z.GetData() != null && z.GetData().PolicyDetails != null;
            }

            bool passC = (z.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1) ||
            (ShowpropertyID && z.Id.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1);

            if (FilterConfigured)
            {
                passC = passC && (z.GetData() != null && z.GetData().PolicyDetails != null);
            }

            return passC;
        }

        /// <summary>
        /// The list read in single-selection mode. Assigning it replaces the list Modify and
        /// CanShowModifyCommand inspect.
        /// </summary>
        public IList DataGridSelectedItems
        {
            get
            {
                return _selectedItems;
            }
            set { _selectedItems = value; Notify("DataGridSelectedItems"); }
        }

        // forward to top VM
        #region local forwards
        public void RemoveMemberShipRule(Guid id)
        {
            _lmembershipTusteeParent.RemoveMemberShipRule(id);
        }

        public void CopyMemberShipRule(Guid id)
        {
            _lmembershipTusteeParent.CopyMemberShipRule(id);
            // After the parent copies the rule, Update refreshes this object and the parent.
            Update();
        }

        public string GetTargetExtension()
        {
            return _lmembershipTusteeParent.GetTargetExtension();
        }

        public void MoveUpMemberShipRule(Guid id)
        {
            _lmembershipTusteeParent.MoveUpMemberShipRule(id);
        }

        public void MoveDownMemberShipRule(Guid id)
        {
            _lmembershipTusteeParent.MoveDownMemberShipRule(id);
        }

        public bool CanMoveUpMemberShipRule(Guid id)
        {
            return _lmembershipTusteeParent.CanMoveUpMemberShipRule(id);
        }

        public bool CanMoveDownMemberShipRule(Guid id)
        {
            return _lmembershipTusteeParent.CanMoveDownMemberShipRule(id);
        }

        /// <summary>
        /// Reads and writes the parent's flag. The scope commands check it to block edits while the
        /// parent is busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _lmembershipTusteeParent.IsBusy;
            }
            set
            {
                _lmembershipTusteeParent.IsBusy = value;
            }
        }

        public bool  IsTrusteeWorkingMode
        {
            get
            {
                return _lmembershipTusteeParent.IsTrusteeWorkingMode;
            }
        }

        /// <summary>
        /// Notifies this object, then notifies and updates the parent, in that order.
        /// </summary>
        public void Update()
        {
            Notify("");
            _lmembershipTusteeParent.Notify("");
            _lmembershipTusteeParent.Update();
        }

        #region Declaration of the child vs Interface 
        /// <summary>
        /// The interface's Notify is routed to this object's own notification, not to the parent.
        /// </summary>
        void IMembershipTusteeParent.Notify(string property)
        {
            Notify(property);
        }
        #endregion 

        #endregion 


    }
}
