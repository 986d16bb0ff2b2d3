/*
 * Exposes the family settings of a PSFamilyGroupPolicyRule as bindable WPF properties for a policy
 * that generates groups from the values of a chosen grouping property. Each setting property
 * reaches FamilySettings through GroupPolicyRule, falls back to a fixed value when there are no
 * settings, and calls Notify after most writes. The grouping property drives other values: it
 * picks the default name template, decides whether a manager owner entry is offered, and resets
 * owner and name template when it changes. Combo-box item lists are rebuilt by the Update*ComboBox
 * helpers, each holding one default entry plus the current custom value. Commands do their loading
 * on a background task and then continue on the captured UI synchronization context to open
 * pickers, the expression builder or preview dialogs, and write the results back through the same
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder;
using Cyverex.PolicyManagerUI.Dialogs.PropertyPicker;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// View model for the family-group policy editor, built on PSGroupPolicy. Nearly every setting
    /// property casts GroupPolicyRule with as and works on its FamilySettings; when the cast fails
    /// or FamilySettings is null, getters return a fixed fallback and setters discard the value.
    /// The visibility properties instead cast _rule directly, so they require it to be a
    /// PSFamilyGroupPolicyRule and throw otherwise.
    /// </summary>
    public class PSFamilyGroupPolicy : PSGroupPolicy
    {
        /// <summary>
        /// Combo-box sources for the template and owner selectors. Each is replaced as a whole by
        /// its Update*ComboBox helper rather than edited in place, so after a rebuild the matching
        /// *Items property has to be announced through Notify before a bound combo box sees the new
        /// list.
        /// </summary>
        private ObservableCollection<PV> groupEmailPrefixItems;
        /// <summary>
        /// Built once in the constructor from the single default suffix entry and never rebuilt, so
        /// it always holds exactly that one entry.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> groupEmailSuffixItems;
        private ObservableCollection<PV> groupAliasTemplateItems;
        private ObservableCollection<PV> groupDisplayNameItems;
        private ObservableCollection<PV> groupName2000Items;
        private ObservableCollection<PV> groupsOwnerItems;
        /// <summary>
        /// Pairs of container id (Key) and container name (Value); rebuilt by
        /// UpdateCreateGroupsInComboBox and always starting with AUDef.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> createGroupsInAUItems;
        private ObservableCollection<PV> groupNameItems;
        /// <summary>
        /// Placeholder pair whose key and value are both set to empty strings in the constructor.
        /// It is always the first entry of the CreateGroupsInAU list and supplies the id and name
        /// when the rule stores none.
        /// </summary>
        private KeyValuePair<string, string> AUDef;
        /// <summary>
        /// Sentinel owner entries: Name is the label shown in the owner combo box and Value is the
        /// token stored in FamilySettings.GroupsOwner. GroupsOwnerManual translates between the
        /// two, and UpdateGroupOwnerComboBox lists the manager entry only while grouping by the
        /// manager property.
        /// </summary>
        private static PV GroupsOwnerDef = new PV() { Name = "Default connection account", Value = FGDefaultValues.DefaultConnectionAccount };
        private static PV GroupsOwnerManagerDef = new PV() { Name = "Manager (applies only for 'by manager' grouping)", Value = FGDefaultValues.ManagerAccount };
        /// <summary>
        /// Static item lists shared by every instance and handed out directly as ItemsSource by the
        /// *Items properties, so a change to one of them would appear in every open editor. Their
        /// order is the order shown in the drop-downs.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, YesOrNoEnum>> YesOrNoItemsDef = new ObservableCollection<KeyValuePair<string, YesOrNoEnum>>()
        {
            new KeyValuePair<string, YesOrNoEnum>("Yes", YesOrNoEnum.Yes),
            new KeyValuePair<string, YesOrNoEnum>("No", YesOrNoEnum.No),
        };
        /// <summary>
        /// Choices for groups that already exist; the ExistingGroupsProcessing getter falls back to
        /// IgnoreExistingAndReport when there are no family settings.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, ExistingGroupsProcessing>> ExistingGroupsProcessingDef = new ObservableCollection<KeyValuePair<string, ExistingGroupsProcessing>>()
        {
            new KeyValuePair<string, ExistingGroupsProcessing>("Ignore existing and report", ExistingGroupsProcessing.IgnoreExistingAndReport),
            new KeyValuePair<string, ExistingGroupsProcessing>("Take over and update existing", ExistingGroupsProcessing.TakeOverAndUpdateExisting),
        };

        /// <summary>
        /// Update scope choices; the UpdateGroupsSettings getter falls back to UpdateAll.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, UpdateGroupsSettings>> UpdateGroupsSettingsDef = new ObservableCollection<KeyValuePair<string, UpdateGroupsSettings>>()
        {
            new KeyValuePair<string, UpdateGroupsSettings>("Update all settings of groups inside family", UpdateGroupsSettings.UpdateAll),
            new KeyValuePair<string, UpdateGroupsSettings>("Update only membership of groups inside family", UpdateGroupsSettings.UpdateOnlyMembership),
        };

        /// <summary>
        /// Privacy choices; the getter falls back to Public even though Private is listed first.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, PrivacyTeamSettings>> PrivacyTeamSettingsDef = new ObservableCollection<KeyValuePair<string, PrivacyTeamSettings>>()
        {
            new KeyValuePair<string, PrivacyTeamSettings>("Private - Only owners can add members", PrivacyTeamSettings.Private),
            new KeyValuePair<string, PrivacyTeamSettings>("Public - Anyone in organization can join", PrivacyTeamSettings.Public),
        };

        /// <summary>
        /// Choices for adding the connection account as owner; ServiceAccountAsOwner falls back to
        /// Always.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, SAAccountAsOwnerSettings>> SAAccountAsOwnerSettingsDef = new ObservableCollection<KeyValuePair<string, SAAccountAsOwnerSettings>>()
        {
            new KeyValuePair<string, SAAccountAsOwnerSettings>("Always add connection account as additional owner", SAAccountAsOwnerSettings.Always),
            new KeyValuePair<string, SAAccountAsOwnerSettings>("Only add when explicitly selected", SAAccountAsOwnerSettings.IfSelected),
        };

        /// <summary>
        /// Group scope choices; the GroupScopes getter falls back to Universal.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, GroupScopes>> GroupScopesDef = new ObservableCollection<KeyValuePair<string, GroupScopes>>()
        {
            new KeyValuePair<string, GroupScopes>("Universal", GroupScopes.Universal),
            new KeyValuePair<string, GroupScopes>("Global", GroupScopes.Global),
            new KeyValuePair<string, GroupScopes>("Domain Local", GroupScopes.DomainLocal)
        };
        /// <summary>
        /// The label "Owner Approval" maps to ApprovalRequired; JoinGroup falls back to Closed.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, MemberJoinRestriction>> MemberJoinRestrictionDef = new ObservableCollection<KeyValuePair<string, MemberJoinRestriction>>()
        {
            new KeyValuePair<string, MemberJoinRestriction>("Open", MemberJoinRestriction.Open),
            new KeyValuePair<string, MemberJoinRestriction>("Closed", MemberJoinRestriction.Closed),
            new KeyValuePair<string, MemberJoinRestriction>("Owner Approval", MemberJoinRestriction.ApprovalRequired),
        };
        /// <summary>
        /// Leave choices; LeaveGroup falls back to Closed, the same fallback JoinGroup uses.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, MemberDepartRestriction>> MemberDepartRestrictionDef = new ObservableCollection<KeyValuePair<string, MemberDepartRestriction>>()
        {
            new KeyValuePair<string, MemberDepartRestriction>("Open", MemberDepartRestriction.Open),
            new KeyValuePair<string, MemberDepartRestriction>("Closed", MemberDepartRestriction.Closed),
        };
        /// <summary>
        /// Single-entry default lists. The Get* helpers below read index 0, so element 0 must stay
        /// the default: its Key is the label of the first combo-box entry and its Value is the
        /// template token stored in the rule.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, string>> GroupDisplayNameTemplatesDef = new ObservableCollection<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Set to group name", "SetToGroupName"),
        };
        private static ObservableCollection<KeyValuePair<string, string>> GroupName2000TemplatesDef = new ObservableCollection<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Set to group name", "SetToGroupName"),
        };
        private static ObservableCollection<KeyValuePair<string, string>> GroupEmailPrefixTemplatesDef = new ObservableCollection<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Set to group name", "SetToGroupName"),
        };
        /// <summary>
        /// Uses PV instead of a key/value pair. GroupEmailSuffix treats Value as the default token,
        /// and GroupEmailSuffixManual swaps that token for Name on read and back again on write.
        /// </summary>
        private static ObservableCollection<PV> GroupEmailSuffixesDef = new ObservableCollection<PV>()
        {
            new PV() { Name = "Default domain suffix", Value = "$AD_DefaultDomain" },
        };

        /// <summary>
        /// The label differs from the other template defaults, but the stored token is the same
        /// one.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, string>> GroupAliasTemplateDef = new ObservableCollection<KeyValuePair<string, string>>()
        {
          new KeyValuePair<string, string>("Use group name prefix", "SetToGroupName"),
        };

        /// <summary>
        /// Chooses the default group-name template from the grouping property. A case-insensitive
        /// match on FGDefaultValues.Manager yields the manager template; anything else, including a
        /// missing rule or missing settings, yields the general one. Because it reads the current
        /// attribute, calling it after GroupByProperty changes gives the default for the new
        /// grouping.
        /// </summary>
        private string GetGroupName()
        {
            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (StringComparer.OrdinalIgnoreCase.Equals(r?.FamilySettings?.FamilyGroupTemplate.AttributeName, FGDefaultValues.Manager))
            {
                return FGDefaultValues.DefaultADGroupNameManagerTemplate;
            }
            return FGDefaultValues.DefaultADGroupNameTemplate;
        }

        /// <summary>
        /// These helpers return element 0 of their static default lists, which the constructor,
        /// property getters and combo-box builders all use as the default.
        /// </summary>
        private string GetGroupDisplayName()
        {
            return GroupDisplayNameTemplatesDef[0].Value;
        }
        private string GetGroupName2000()
        {
            return GroupName2000TemplatesDef[0].Value;
        }

        private string GetGroupEmailPrefix()
        {
            return GroupEmailPrefixTemplatesDef[0].Value;
        }

        /// <summary>
        /// Returns the token of the default suffix entry; GroupEmailSuffix stores it in place of a
        /// blank suffix.
        /// </summary>
        private string GetGroupEmailSuffix()
        {
            return GroupEmailSuffixesDef[0].Value;
        }

        private string GetGroupAlias()
        {
            return GroupAliasTemplateDef[0].Value;
        }

        /// <summary>
        /// Runs after the base constructor has set GroupPolicyRule, which every helper called here
        /// reads. For each template it seeds the combo-box list with the stored value, or with the
        /// default when the rule or its settings hold null. A stored empty string is not null, so
        /// it is kept, and the builders then list only the default entry.
        /// </summary>
        public PSFamilyGroupPolicy(PolicyRule initPolicy, ConfigWindowViewModel parentVM, Window hwnd)
            : base(initPolicy, parentVM, hwnd)
        {
            AUDef = new KeyValuePair<string, string>("", "");
            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;

            // GetGroupName depends on the grouping attribute, so a rule grouped by manager with no
            // stored template gets the manager default here.
            string groupName = r?.FamilySettings?.GroupNameTemplate ?? GetGroupName();
            UpdateGroupNameComboBox(groupName);

            string groupName2000 = r?.FamilySettings?.GroupName2000Template ?? GetGroupName2000();
            UpdateGroupName2000ComboBox(groupName2000);

            string groupDN = r?.FamilySettings?.GroupDisplayNameTemplate ?? GetGroupDisplayName();
            UpdateGroupDisplayNameComboBox(groupDN);
            // The owner list becomes the default-connection entry, plus the manager entry when
            // grouping by manager, plus the stored owner when it is neither sentinel.
            string groupOwner = r?.FamilySettings?.GroupsOwner ?? GroupsOwnerDef.Value;
            UpdateGroupOwnerComboBox(groupOwner);

            string groupEmailPrefix = r?.FamilySettings?.GroupEmailPrefixTemplate ?? GetGroupEmailPrefix();
            UpdateGroupEmailPrefixComboBox(groupEmailPrefix);

            // The suffix list is fixed to the default entry. A custom suffix is never added to it;
            // GroupEmailSuffixManual is the property that accepts free text.
            groupEmailSuffixItems = new ObservableCollection<KeyValuePair<string, string>>()
            {   new KeyValuePair<string, string>(GroupEmailSuffixesDef[0].Name, GroupEmailSuffixesDef[0].Value),
            };

            // The fallback is the default list value, the same token GetGroupAlias returns.
            string groupAlias = r?.FamilySettings?.GroupAliasTemplate ?? GroupAliasTemplateDef[0].Value;
            UpdateGroupAliasComboBox(groupAlias);

            // Key is the stored container id and Value its name, each replaced by the placeholder
            // part when null. UpdateCreateGroupsInComboBox lists the pair only when both parts
            // differ from the placeholder. Example: id "a1" with name "Sales" gives two entries,
            // while a name stored without an id gives only the placeholder.
            var createinAU = new KeyValuePair<string, string>(r?.FamilySettings?.CreateGroupsInId ?? AUDef.Key, r?.FamilySettings?.CreateGroupsIn ?? AUDef.Value);
            UpdateCreateGroupsInComboBox(createinAU);
        }

        /// <summary>
        /// Both status brushes are fixed to GreenBrush; nothing in this class switches them.
        /// </summary>
        public Brush SettingsBrush => GreenBrush;
        public Brush MembershipRuleStatusBrush => GreenBrush;
        /// <summary>
        /// Returns a fixed help article address for the family-group policy page.
        /// </summary>
        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/4405815100685";
        }

        /// <summary>
        /// Pass-through to FamilySettings.ValuesToExclude. Without family settings the getter
        /// yields null and the setter does nothing. A successful set calls Notify with an empty
        /// name rather than this property's name, the same pattern the other notifying settings
        /// below follow.
        /// </summary>
        public string ValuesToExclude
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.ValuesToExclude;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.ValuesToExclude = value;
                    Notify("");
                }
            }
        }

        /// <summary>
        /// Same pass-through and notify pattern as ValuesToExclude, applied to the transformation
        /// text.
        /// </summary>
        public string ValuesTransformation
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.ValuesTransformation;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.ValuesTransformation = value;
                    Notify("");
                }
            }
        }

        /// <summary>
        /// Every yes/no *Items property returns the same shared YesOrNoItemsDef instance.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> CreateGroupForNullValueItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Falls back to No when there are no family settings to read, like the other yes/no
        /// settings.
        /// </summary>
        public YesOrNoEnum CreateGroupForNullValue
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.CreateGroupForNullValue;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.CreateGroupForNullValue = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> NestHierarchicalPropertiesItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Same yes/no pass-through; No is the fallback.
        /// </summary>
        public YesOrNoEnum NestHierarchicalProperties
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.NestHierarchicalProperties;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.NestHierarchicalProperties = value;
                    Notify("");
                }
            }
        }

        /// <summary>
        /// Visible only when GetTargetExtension() reports Microsoft365. CreateGroupsInVisibility is
        /// the Active Directory counterpart, so for any other target both are collapsed.
        /// </summary>
        public Visibility CreateGroupsInAUVisibility
        {
            get
            {
                return GetTargetExtension() != AllExts.Microsoft365 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility CreateGroupsInVisibility
        {
            get
            {
                return GetTargetExtension() != AllExts.ActiveDirectory ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        /// <summary>
        /// The three advanced-settings visibilities split TypeOfGroup: the three AD types show this
        /// section, MS365GroupsTeams shows the OUG section, and MS365DLs with the two MS365
        /// security types show the O section. A null or unlisted type collapses all three.
        /// </summary>
        public Visibility AdvGroupsSettingsVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.ADSecurityGroups ||
                    groupType == AllGroupTypes.ADMeSecurityGroups ||
                    groupType == AllGroupTypes.ADDistributionGroups)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility AdvGroupsSettingsOUGVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.MS365GroupsTeams)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility AdvGroupsSettingsOVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.MS365DLs ||
                    groupType == AllGroupTypes.MS365MeSecurityGroups ||
                    groupType == AllGroupTypes.MS365SecurityGroups)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Unlike the group-type checks, these two read the rule's own TargetExtension rather than
        /// calling GetTargetExtension().
        /// </summary>
        public Visibility AdvMembershipSettingsVisibility
        {
            get
            {
                if (((PSFamilyGroupPolicyRule)_rule).TargetExtension != AllExts.ActiveDirectory)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility AdvMembershipSettingsOVisibility
        {
            get
            {
                if (((PSFamilyGroupPolicyRule)_rule).TargetExtension != AllExts.Microsoft365)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Mail section for AD: only ADMeSecurityGroups and ADDistributionGroups. ADSecurityGroups
        /// is left out here, even though it shows AdvGroupsSettingsVisibility.
        /// </summary>
        public Visibility MailSettingsVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.ADMeSecurityGroups ||
                    groupType == AllGroupTypes.ADDistributionGroups)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The OUG mail section follows the same single type as AdvGroupsSettingsOUGVisibility.
        /// </summary>
        public Visibility MailSettingsOUGVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.MS365GroupsTeams)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// MS365DLs and MS365MeSecurityGroups show the ODG mail section. MS365SecurityGroups shows
        /// AdvGroupsSettingsOVisibility but not this one.
        /// </summary>
        public Visibility MailSettingsODGVisibility
        {
            get
            {
                var groupType = ((PSFamilyGroupPolicyRule)_rule).FamilySettings?.TypeOfGroup;
                if (groupType == AllGroupTypes.MS365DLs ||
                    groupType == AllGroupTypes.MS365MeSecurityGroups)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// List rebuilt by UpdateGroupEmailPrefixComboBox.
        /// </summary>
        public ObservableCollection<PV> GroupEmailPrefixTemplateItems { get { return groupEmailPrefixItems; } }
        /// <summary>
        /// Falls back to GetGroupEmailPrefix() only when the stored template is null or settings
        /// are missing; a stored empty string is returned as it is. The setter stores the value
        /// unchanged, null included.
        /// </summary>
        public string GroupEmailPrefixTemplate
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null && r.FamilySettings.GroupEmailPrefixTemplate != null)
                    return r.FamilySettings.GroupEmailPrefixTemplate;
                return GetGroupEmailPrefix();
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupEmailPrefixTemplate = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> GroupEmailSuffixItems { get { return groupEmailSuffixItems; } }

        /// <summary>
        /// Normalizes blank suffixes to the default token in both directions. A stored null, empty
        /// or whitespace suffix reads as the default, and writing one stores the default, so after
        /// any set the stored suffix is never blank. Example: setting three spaces stores the
        /// default token.
        /// </summary>
        public string GroupEmailSuffix
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var rs = r.FamilySettings.GroupEmailSuffix;
                    if (string.IsNullOrWhiteSpace(rs))
                    {
                        rs = GroupEmailSuffixesDef[0].Value;
                    }
                    return rs;
                }
                return GetGroupEmailSuffix();
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var v = value;
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        v = GetGroupEmailSuffix();
                    }

                    r.FamilySettings.GroupEmailSuffix = v;
                    Notify("");
                }
            }
        }

        /// <summary>
        /// Text-facing view of the same stored suffix. The default token is shown as the default
        /// entry's label, and typing that label, or blank text, stores the token. Any other text is
        /// stored verbatim: "example.org" is written and read back unchanged. The label comparison
        /// is exact and case-sensitive.
        /// </summary>
        public string GroupEmailSuffixManual
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var rs = r.FamilySettings.GroupEmailSuffix;
                    if (string.IsNullOrWhiteSpace(rs) || rs == GroupEmailSuffixesDef[0].Value)
                    {
                        rs = GroupEmailSuffixesDef[0].Name;
                    }
                    return rs;
                }
                return GroupEmailSuffixesDef[0].Name;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var rs = value;
                    if (string.IsNullOrWhiteSpace(rs) || rs == GroupEmailSuffixesDef[0].Name)
                    {
                        r.FamilySettings.GroupEmailSuffix = GroupEmailSuffixesDef[0].Value;
                    }
                    else
                    {
                        r.FamilySettings.GroupEmailSuffix = rs;
                    }
                    Notify("");
                }
            }
        }

        public ObservableCollection<PV> GroupAliasTemplateItems { get { return groupAliasTemplateItems; } }
        /// <summary>
        /// Same null-only fallback as GroupEmailPrefixTemplate, using GetGroupAlias().
        /// </summary>
        public string GroupAliasTemplate
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null && r.FamilySettings.GroupAliasTemplate != null)
                    return r.FamilySettings.GroupAliasTemplate;
                return GetGroupAlias();
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupAliasTemplate = value;
                    Notify("");
                }
            }
        }
        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> HideFromGALItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Yes/no pass-through with No as the fallback.
        /// </summary>
        public YesOrNoEnum HideFromGAL
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.HideFromGAL;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.HideFromGAL = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, MemberJoinRestriction>> JoinGroupItems
        {
            get
            {
                return MemberJoinRestrictionDef;
            }
        }
        /// <summary>
        /// Falls back to Closed when there are no family settings.
        /// </summary>
        public MemberJoinRestriction JoinGroup
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.JoinGroup;
                return MemberJoinRestriction.Closed;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.JoinGroup = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, MemberDepartRestriction>> LeaveGroupItems
        {
            get
            {
                return MemberDepartRestrictionDef;
            }
        }
        public MemberDepartRestriction LeaveGroup
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.LeaveGroup;
                return MemberDepartRestriction.Closed;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.LeaveGroup = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> AllowExternalSendersItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Yes/no pass-through with No as the fallback.
        /// </summary>
        public YesOrNoEnum AllowExternalSenders
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.AllowExternalSenders;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.AllowExternalSenders = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> SendCopiesOfConversationsItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Yes/no pass-through with No as the fallback.
        /// </summary>
        public YesOrNoEnum SendCopiesOfConversations
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.SendCopiesOfConversations;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.SendCopiesOfConversations = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, UpdateGroupsSettings>> UpdateGroupsSettingsItems
        {
            get
            {
                return UpdateGroupsSettingsDef;
            }
        }
        /// <summary>
        /// UpdateAll is returned when there are no family settings.
        /// </summary>
        public UpdateGroupsSettings UpdateGroupsSettings
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.UpdateGroupsSettings;
                return UpdateGroupsSettings.UpdateAll;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.UpdateGroupsSettings = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, PrivacyTeamSettings>> PrivacyTeamSettingsItems
        {
            get
            {
                return PrivacyTeamSettingsDef;
            }
        }
        public PrivacyTeamSettings PrivacyTeamSettings
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.PrivacyTeamSettings;
                return PrivacyTeamSettings.Public;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.PrivacyTeamSettings = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, SAAccountAsOwnerSettings>> ServiceAccountAsOwnerItems
        {
            get
            {
                return SAAccountAsOwnerSettingsDef;
            }
        }
        /// <summary>
        /// Bound as ServiceAccountAsOwner but stored in FamilySettings.SAAccountAsOwnerSettings;
        /// Always is the fallback.
        /// </summary>
        public SAAccountAsOwnerSettings ServiceAccountAsOwner
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.SAAccountAsOwnerSettings;
                return SAAccountAsOwnerSettings.Always;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.SAAccountAsOwnerSettings = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, GroupScopes>> GroupScopesItems
        {
            get
            {
                return GroupScopesDef;
            }
        }
        /// <summary>
        /// Bound as GroupScopes but read from and written to FamilySettings.GroupScope; Universal
        /// is the fallback.
        /// </summary>
        public GroupScopes GroupScopes
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupScope;
                return GroupScopes.Universal;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupScope = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<PV> GroupDisplayNameTemplateItems { get { return groupDisplayNameItems; } }
        /// <summary>
        /// Unlike the prefix and alias templates, this getter returns the stored value even when it
        /// is null, with no fallback to the default token.
        /// </summary>
        public string GroupDisplayNameTemplate
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupDisplayNameTemplate;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupDisplayNameTemplate = value;
                    Notify("");
                }
            }
        }
        public ObservableCollection<PV> GroupName2000TemplateItems { get { return groupName2000Items; } }
        /// <summary>
        /// Returns the stored value, null included, with no default fallback, like
        /// GroupDisplayNameTemplate.
        /// </summary>
        public string GroupName2000Template
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupName2000Template;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupName2000Template = value;
                    Notify("");
                }
            }
        }
        /// <summary>
        /// GroupsDescription, GroupsNotes, AcceptMessagesFrom, DeclineMessagesFrom and
        /// InitializationScript store their value without calling Notify. Code that sets them and
        /// needs the view refreshed calls Notify itself, as the message-from commands do.
        /// </summary>
        public string GroupsDescription
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupsDescription;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupsDescription = value;
                }
            }
        }
        public string GroupsNotes
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupsNotes;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupsNotes = value;
                }
            }
        }
        /// <summary>
        /// Raw stored owner, which may be one of the sentinel tokens; GroupsOwnerManual is the
        /// label-translating view of the same field.
        /// </summary>
        public string GroupsOwner
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupsOwner;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupsOwner = value;
                    Notify("");
                }
            }
        }
        /// <summary>
        /// Owner identifier kept apart from the owner name. Among the commands here, only
        /// BuildO365GroupsOwnerCommand writes it; the AD user picker leaves it unchanged.
        /// </summary>
        public string GroupsOwnerId
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupsOwnerId;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupsOwnerId = value;
                    Notify("");
                }
            }
        }
        /// <summary>
        /// Translates between the stored sentinel tokens and their combo-box labels using exact,
        /// case-sensitive comparisons. Example: a stored FGDefaultValues.ManagerAccount reads as
        /// the manager entry's label, and selecting that label writes the token back. Any other
        /// text, such as a picked account name, passes through unchanged in both directions. A null
        /// value matches neither label and is stored as null.
        /// </summary>
        public string GroupsOwnerManual
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var rs = r.FamilySettings.GroupsOwner;
                    if (rs == GroupsOwnerDef.Value)
                    {
                        rs = GroupsOwnerDef.Name;
                    }
                    else if (rs == GroupsOwnerManagerDef.Value)
                    {
                        rs = GroupsOwnerManagerDef.Name;
                    }
                    return rs;
                }
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    var rs = value;
                    if (rs == GroupsOwnerDef.Name)
                    {
                        r.FamilySettings.GroupsOwner = GroupsOwnerDef.Value;
                    }
                    else if (rs == GroupsOwnerManagerDef.Name)
                    {
                        r.FamilySettings.GroupsOwner = GroupsOwnerManagerDef.Value;
                    }
                    else
                    {
                        r.FamilySettings.GroupsOwner = rs;
                    }
                    Notify("");
                }
            }
        }

        public string AcceptMessagesFrom
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.AcceptMessagesFrom;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.AcceptMessagesFrom = value;
                }
            }
        }
        public string DeclineMessagesFrom
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.DeclineMessagesFrom;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.DeclineMessagesFrom = value;
                }
            }
        }

        public ObservableCollection<PV> GroupsOwnerItems { get { return groupsOwnerItems; } }

        public string InitializationScript
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.InitializationScript;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.InitializationScript = value;
                }
            }
        }
        /// <summary>
        /// Container name only. On the Microsoft365 path, CreateGroupsInAU writes this together
        /// with the id.
        /// </summary>
        public string CreateGroupsIn
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.CreateGroupsIn;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.CreateGroupsIn = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> CreateGroupsInAUItems { get { return createGroupsInAUItems; } }
        /// <summary>
        /// Combines CreateGroupsInId and CreateGroupsIn into one pair so a combo box can select id
        /// and name together. Without settings it returns a pair of nulls. The setter writes both
        /// halves before notifying.
        /// </summary>
        public KeyValuePair<string, string> CreateGroupsInAU
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return new KeyValuePair<string, string>(r.FamilySettings.CreateGroupsInId, r.FamilySettings.CreateGroupsIn);
                return new KeyValuePair<string, string>(null, null);
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.CreateGroupsInId = value.Key;
                    r.FamilySettings.CreateGroupsIn = value.Value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<PV> GroupNameTemplateItems { get { return groupNameItems; } }
        /// <summary>
        /// Stored template with no fallback. It is written by BuildGroupNameCommand and reset by
        /// the GroupByProperty setter.
        /// </summary>
        public string GroupNameTemplate
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.GroupNameTemplate;
                return null;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.GroupNameTemplate = value;
                    Notify("");
                }
            }
        }
        public ObservableCollection<KeyValuePair<string, ExistingGroupsProcessing>> ExistingGroupsProcessingItems
        {
            get
            {
                return ExistingGroupsProcessingDef;
            }
        }
        /// <summary>
        /// IgnoreExistingAndReport is returned when there are no family settings.
        /// </summary>
        public ExistingGroupsProcessing ExistingGroupsProcessing
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.ExistingGroupsProcessing;
                return ExistingGroupsProcessing.IgnoreExistingAndReport;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.ExistingGroupsProcessing = value;
                    Notify("");
                }
            }
        }
        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> CleanupEmptyGroupsItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// Yes/no pass-through with No as the fallback.
        /// </summary>
        public YesOrNoEnum CleanupEmptyGroups
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.CleanupEmptyGroups;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.CleanupEmptyGroups = value;
                    Notify("");
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> CreateTeamPerGroupItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        /// <summary>
        /// CreateTeamPerGroup and AllowGuests fall back to No like the other yes/no settings.
        /// </summary>
        public YesOrNoEnum CreateTeamPerGroup
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.CreateTeamPerGroup;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.CreateTeamPerGroup = value;
                    Notify("");
                }
            }
        }
        public ObservableCollection<KeyValuePair<string, YesOrNoEnum>> AllowGuestsItems
        {
            get
            {
                return YesOrNoItemsDef;
            }
        }
        public YesOrNoEnum AllowGuests
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                    return r.FamilySettings.AllowGuests;
                return YesOrNoEnum.No;
            }
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    r.FamilySettings.AllowGuests = value;
                    Notify("");
                }
            }
        }
        /// <summary>
        /// Reads FamilySettings.FamilyGroupTemplate.AttributeName, which requires
        /// FamilyGroupTemplate to be set whenever FamilySettings is.
        /// </summary>
        public string GroupByProperty
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r?.FamilySettings != null)
                {
                    return r.FamilySettings.FamilyGroupTemplate.AttributeName;
                }
                return null;
            }
            // Changing the grouping attribute also rebuilds the owner and name-template lists and
            // overwrites the stored owner and name template. Moving into the manager grouping
            // selects the manager defaults; every other change selects the general defaults.
            // Custom owner and template values are replaced either way.
            set
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r?.FamilySettings != null)
                {
                    // The previous attribute is captured before the write because both reset
                    // decisions below depend on whether this change moves into the manager
                    // grouping.
                    var fOldAttr = r.FamilySettings.FamilyGroupTemplate.AttributeName;
                    r.FamilySettings.FamilyGroupTemplate.AttributeName = value;
                    Notify("");

                    // Rebuilt with null, so the list holds only sentinel entries. GroupByProperty
                    // already returns the new attribute here, so the manager entry appears exactly
                    // when the new grouping is Manager, and any custom owner listed before is
                    // dropped.
                    UpdateGroupOwnerComboBox(null); Notify("GroupsOwnerItems");
                    // Example: switching from "Department" to "Manager" while the owner is the
                    // connection account stores ManagerAccount. Switching from "Manager" to
                    // "Department", or re-selecting "Manager" when it was already chosen, falls to
                    // the else branch and stores DefaultConnectionAccount. GroupsOwner is read
                    // here, before this block overwrites it.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(fOldAttr, FGDefaultValues.Manager) &&
                        StringComparer.OrdinalIgnoreCase.Equals(value, FGDefaultValues.Manager) &&
                        !StringComparer.OrdinalIgnoreCase.Equals(GroupsOwner, FGDefaultValues.ManagerAccount))
                    {
                        r.FamilySettings.GroupsOwner = FGDefaultValues.ManagerAccount;
                    }
                    else
                    {
                        r.FamilySettings.GroupsOwner = FGDefaultValues.DefaultConnectionAccount;
                    }

                    // GetGroupName now sees the new attribute, so the default entry of the rebuilt
                    // list is the template for the new grouping.
                    UpdateGroupNameComboBox(null); Notify("GroupNameTemplateItems");
                    // Same transition test, applied to the name template. Switching into Manager
                    // stores the manager template; switching from Manager to "Department" stores
                    // the general template.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(fOldAttr, FGDefaultValues.Manager) &&
                        StringComparer.OrdinalIgnoreCase.Equals(value, FGDefaultValues.Manager) &&
                        !StringComparer.OrdinalIgnoreCase.Equals(GroupNameTemplate, FGDefaultValues.DefaultADGroupNameManagerTemplate))
                    {
                        r.FamilySettings.GroupNameTemplate = FGDefaultValues.DefaultADGroupNameManagerTemplate;
                    }
                    else
                    {
                        r.FamilySettings.GroupNameTemplate = FGDefaultValues.DefaultADGroupNameTemplate;
                    }

                    // FamilySettings was written directly, bypassing the property setters, so
                    // these two notifications are what tell the owner and name selectors about the
                    // reset values.
                    Notify("GroupsOwner");
                    Notify("GroupNameTemplate");
                }
            }
        }

        /// <summary>
        /// Null parts print as empty text. Example: SourceSystem "AD" with no TypeOfGroup gives
        /// "Source: AD, Target: ".
        /// </summary>
        public string SourceLabel
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    return String.Format("Source: {0}, Target: {1}", r.FamilySettings.SourceSystem ?? "", r.FamilySettings.TypeOfGroup ?? "");
                }

                return null;
            }
        }
        /// <summary>
        /// Raw source system, or null without settings.
        /// </summary>
        public string SourceSystemLabel
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    return r.FamilySettings.SourceSystem;
                }

                return null;
            }
        }
        /// <summary>
        /// Raw TypeOfGroup string, the same value the visibility properties compare with the
        /// AllGroupTypes constants.
        /// </summary>
        public string TargetGroupLabel
        {
            get
            {
                var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
                if (r != null && r.FamilySettings != null)
                {
                    return r.FamilySettings.TypeOfGroup;
                }

                return null;
            }
        }


        /// <summary>
        /// The empty background task only schedules the continuation on the captured UI
        /// synchronization context, so the picker opens after the command handler has returned.
        /// Whatever the container picker returns is stored in CreateGroupsIn without a check.
        /// </summary>
        public ICommand BuildCreateInADCommand => new RCommand(delegate
        {
            Task.Factory.StartNew(() =>
            {
            }).ContinueWith(x =>
            {
                var info = PickersProvider.ShowADContainerPicker(Hwnd);
                CreateGroupsIn = info;
                Notify("");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);

        /// <summary>
        /// Loads the extension and cmdlet lists off the UI thread, then opens the AU container
        /// picker on the UI context with them. The locals declared here are captured by both
        /// lambdas; the continuation only starts after the loading task ends, so it sees the
        /// assigned lists and error. ContinueWith runs whether the load succeeded or faulted, and
        /// after a fault the lists keep the empty instances created here.
        /// </summary>
        public ICommand BuildCreateInAUCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            try
            {
                Task.Factory.StartNew(() =>
                {
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    // Keeps only the extension whose Id is "Office365Ext", compared
                    // case-insensitively.
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "Office365Ext", true) == 0).ToList();
                    // Drops extensions that lack commands, object-picker commands or a
                    // group-settings definition; the picker gets whatever remains, possibly an
                    // empty list.
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    // error comes back through the out parameter and is checked in the
                    // continuation.
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    // A load error is reported through a message box with a checkbox, keyed by the
                    // Error_loadCommands resource text. When the user ticks the box, the returned
                    // result is stored under that key, and a stored result of OK suppresses the
                    // message from then on.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    // The picker still opens after a load error, with whatever lists were filled.
                    // The list is rebuilt to include the picked pair and announced before
                    // CreateGroupsInAU is set, so the combo box already holds the entry it is
                    // asked to select.
                    var pickItem = PickersProvider.ShowAUContainerPicker(Hwnd, listAllCmdLets, listExtension);
                    UpdateCreateGroupsInComboBox(pickItem);
                    Notify("CreateGroupsInAUItems");
                    this.CreateGroupsInAU = pickItem;
                    this.CreateGroupsIn = pickItem.Value;

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);


        /// <summary>
        /// Returns the AU picker command for a Microsoft365 target and the AD container command for
        /// any other target. Each read of these expression-bodied command properties builds a new
        /// RCommand.
        /// </summary>
        public ICommand BuildCreateInCommand
        {
            get
            {
                if (GetTargetExtension() == AllExts.Microsoft365)
                {
                    return BuildCreateInAUCommand;
                }
                return BuildCreateInADCommand;
            }
        }

        /// <summary>
        /// Opens the group-by dialog on the UI context, seeded with the current attribute and the
        /// rule's SourceExtension. Only an OK result (ShowDialog true) applies the choice, and it
        /// goes through the GroupByProperty setter, so confirming, even with the same attribute,
        /// also resets owner and name template. Cancel or close changes nothing.
        /// </summary>
        public ICommand EditGroupByPropertiesCommand => new RCommand(delegate
        {
            Task.Factory.StartNew(() =>
            {
            }).ContinueWith(x =>
            {
                FamilyGroupsGroupByDlg dlg = new FamilyGroupsGroupByDlg();
                string aExt = (GroupPolicyRule as PSFamilyGroupPolicyRule)?.SourceExtension;
                FamilyGroupsGroupByViewModel dlgVM = new FamilyGroupsGroupByViewModel(dlg, aExt);
                dlgVM.SelAttribute = this.GroupByProperty;
                dlg.Owner = Hwnd;
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                this.GroupByProperty = dlgVM.SelAttribute;
                Notify("");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);


        /// <summary>
        /// Opens the expression builder for the group-name template. Setup runs on the calling
        /// thread, the property list is fetched on a background task, and the dialog opens on the
        /// UI context afterwards. On OK the result is normalized, the combo list is rebuilt around
        /// it and it is stored through GroupNameTemplate. The display-name, pre-Windows 2000,
        /// email-prefix and alias commands below follow the same flow.
        /// </summary>
        public ICommand BuildGroupNameCommand => new RCommand(delegate
        {
            string valuePickerOption = "#DataType~~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
            string tagAndPropertyName = "GenerationRuleExpressionBuilder,PS,Group name";

            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (r != null && r.FamilySettings != null)
            {
                // When grouping by Manager, the picker option is swapped for the variant naming
                // the ADUser data type. This compares with the literal "Manager",
                // case-insensitively, where GetGroupName uses FGDefaultValues.Manager.
                if (StringComparer.OrdinalIgnoreCase.Compare(r.FamilySettings.FamilyGroupTemplate.AttributeName, "Manager") == 0)
                {
                    valuePickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
                }
            }

            var possibleValues = string.Empty;
            var currentValue = GroupNameTemplate;

            // Splitting "GenerationRuleExpressionBuilder,PS,Group name" on commas gives three
            // parts. tag becomes "PS" and constuctedPropertyName becomes "Group name", while
            // appendPSParamterName stays empty because there is no fourth part; part 0 is not
            // used.
            string[] parts = tagAndPropertyName.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = string.Empty;
            string constuctedPropertyName = string.Empty;
            string appendPSParamterName = string.Empty;
            if (parts.Count() >= 2)
                tag = parts[1].Trim();
            if (parts.Count() >= 3)
                constuctedPropertyName = parts[2].Trim();
            if (parts.Count() >= 4)
                appendPSParamterName = parts[3].Trim();


            Task.Factory.StartNew(() =>
            {
                // When the option string passes IsAdvancedPropListString and parses, the property
                // names come from the root node's CommunicationManager with an empty parent id and
                // filter. Blank names are dropped, the rest sorted with the default string
                // comparer and joined with commas; if either check fails, possibleValues stays
                // empty.
                if (!string.IsNullOrWhiteSpace(valuePickerOption) && PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    List<string> props = new List<string>();
                    var parentId = Guid.Empty;

                    var pickerData = PolicyManager.Common.Misc.PickerHelper.ParseString(valuePickerOption);
                    if (pickerData != null)
                    {
                        var filter = string.Empty;
                        props = RootNode.GetRootNode().CommunicationManager.GetPropertiesList(parentId, valuePickerOption, filter);
                    }

                    props = props.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().OrderBy(z => z).ToList();
                    possibleValues = string.Join(",", props);
                }
            }).ContinueWith(x =>
            {
                // The dialog opens with the current template, or an empty string when it is null,
                // plus the property list gathered in the background task.
                ExpressionBuilderDlg dlg = new ExpressionBuilderDlg();
                dlg.Owner = Hwnd;
                ExpressionBuilderViewModel dlgVM = new ExpressionBuilderViewModel(dlg, currentValue ?? "", possibleValues, constuctedPropertyName, appendPSParamterName);
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                // The expression is read back with the tag taken from the split, "PS".
                string result = dlgVM.GetExpressionHolder(tag);
                string newGroupNameTemp = null;
                // A blank result stores an empty string rather than null, and the combo list is
                // reduced to its default entry.
                if (string.IsNullOrWhiteSpace(result))
                {
                    UpdateGroupNameComboBox(string.Empty);
                    newGroupNameTemp = string.Empty;
                }
                else
                {
                    // Trimming and removing CR and LF keep the stored template on one line.
                    // Example: "  A\r\nB " becomes "AB".
                    var v = result.Trim().Replace("\r", "").Replace("\n", "");
                    UpdateGroupNameComboBox(v);
                    newGroupNameTemp = v;
                }
                // The rebuilt list is announced before the template is assigned, so the combo box
                // already has an entry for the new value.
                Notify("GroupNameTemplateItems");
                this.GroupNameTemplate = newGroupNameTemp;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);

        /// <summary>
        /// Same flow as BuildGroupNameCommand, with the property name "Group display name" and the
        /// display-name template and list.
        /// </summary>
        public ICommand BuildGroupDisplayNameCommand => new RCommand(delegate
        {
            string valuePickerOption = "#DataType~~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
            string tagAndPropertyName = "GenerationRuleExpressionBuilder,PS,Group display name";

            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (r != null && r.FamilySettings != null)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(r.FamilySettings.FamilyGroupTemplate.AttributeName, "Manager") == 0)
                {
                    valuePickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
                }
            }

            var possibleValues = string.Empty;
            // Reads GroupDisplayNameTemplate.
            var currentValue = GroupDisplayNameTemplate;

            string[] parts = tagAndPropertyName.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = string.Empty;
            string constuctedPropertyName = string.Empty;
            string appendPSParamterName = string.Empty;
            if (parts.Count() >= 2)
                tag = parts[1].Trim();
            if (parts.Count() >= 3)
                constuctedPropertyName = parts[2].Trim();
            if (parts.Count() >= 4)
                appendPSParamterName = parts[3].Trim();

            Task.Factory.StartNew(() =>
            {
                if (!string.IsNullOrWhiteSpace(valuePickerOption) && PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    List<string> props = new List<string>();
                    var parentId = Guid.Empty;

                    var pickerData = PolicyManager.Common.Misc.PickerHelper.ParseString(valuePickerOption);
                    if (pickerData != null)
                    {
                        var filter = string.Empty;
                        props = RootNode.GetRootNode().CommunicationManager.GetPropertiesList(parentId, valuePickerOption, filter);
                    }

                    props = props.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().OrderBy(z => z).ToList();
                    possibleValues = string.Join(",", props);
                }
            }).ContinueWith(x =>
            {
                ExpressionBuilderDlg dlg = new ExpressionBuilderDlg();
                dlg.Owner = Hwnd;
                ExpressionBuilderViewModel dlgVM = new ExpressionBuilderViewModel(dlg, currentValue ?? "", possibleValues, constuctedPropertyName, appendPSParamterName);
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                // On OK the display-name template follows the same blank and line-break rules as
                // the group-name command.
                string result = dlgVM.GetExpressionHolder(tag);
                string newGroupNameTemp = null;
                if (string.IsNullOrWhiteSpace(result))
                {
                    UpdateGroupDisplayNameComboBox(string.Empty);
                    newGroupNameTemp = string.Empty;
                }
                else
                {
                    var v = result.Trim().Replace("\r", "").Replace("\n", "");
                    UpdateGroupDisplayNameComboBox(v);
                    newGroupNameTemp = v;
                }
                Notify("GroupDisplayNameTemplateItems");
                this.GroupDisplayNameTemplate = newGroupNameTemp;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);

        /// <summary>
        /// Same flow as BuildGroupNameCommand, with the property name "Group name pre-Windows 2000"
        /// and the GroupName2000 template and list.
        /// </summary>
        public ICommand BuildGroupName2000Command => new RCommand(delegate
        {
            string valuePickerOption = "#DataType~~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
            string tagAndPropertyName = "GenerationRuleExpressionBuilder,PS,Group name pre-Windows 2000";

            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (r != null && r.FamilySettings != null)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(r.FamilySettings.FamilyGroupTemplate.AttributeName, "Manager") == 0)
                {
                    valuePickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
                }
            }

            var possibleValues = string.Empty;
            // Reads GroupName2000Template.
            var currentValue = GroupName2000Template;

            string[] parts = tagAndPropertyName.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = string.Empty;
            string constuctedPropertyName = string.Empty;
            string appendPSParamterName = string.Empty;
            if (parts.Count() >= 2)
                tag = parts[1].Trim();
            if (parts.Count() >= 3)
                constuctedPropertyName = parts[2].Trim();
            if (parts.Count() >= 4)
                appendPSParamterName = parts[3].Trim();

            Task.Factory.StartNew(() =>
            {
                if (!string.IsNullOrWhiteSpace(valuePickerOption) && PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    List<string> props = new List<string>();
                    var parentId = Guid.Empty;

                    var pickerData = PolicyManager.Common.Misc.PickerHelper.ParseString(valuePickerOption);
                    if (pickerData != null)
                    {
                        var filter = string.Empty;
                        props = RootNode.GetRootNode().CommunicationManager.GetPropertiesList(parentId, valuePickerOption, filter);
                    }

                    props = props.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().OrderBy(z => z).ToList();
                    possibleValues = string.Join(",", props);
                }
            }).ContinueWith(x =>
            {
                ExpressionBuilderDlg dlg = new ExpressionBuilderDlg();
                dlg.Owner = Hwnd;
                ExpressionBuilderViewModel dlgVM = new ExpressionBuilderViewModel(dlg, currentValue ?? "", possibleValues, constuctedPropertyName, appendPSParamterName);
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                // The result is normalized and stored in the same way as the group-name result.
                string result = dlgVM.GetExpressionHolder(tag);
                string newGroupNameTemp = null;
                if (string.IsNullOrWhiteSpace(result))
                {
                    UpdateGroupName2000ComboBox(string.Empty);
                    newGroupNameTemp = string.Empty;
                }
                else
                {
                    var v = result.Trim().Replace("\r", "").Replace("\n", "");
                    UpdateGroupName2000ComboBox(v);
                    newGroupNameTemp = v;
                }
                Notify("GroupName2000TemplateItems");
                this.GroupName2000Template = newGroupNameTemp;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);

        /// <summary>
        /// Same flow as BuildGroupNameCommand for the email prefix.
        /// </summary>
        public ICommand BuildGroupEmailPrefixCommand => new RCommand(delegate
        {
            string valuePickerOption = "#DataType~~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
            string tagAndPropertyName = "GenerationRuleExpressionBuilder,PS,Group email prefix";

            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (r != null && r.FamilySettings != null)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(r.FamilySettings.FamilyGroupTemplate.AttributeName, "Manager") == 0)
                {
                    valuePickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
                }
            }

            var possibleValues = string.Empty;
            // GroupEmailPrefixTemplate returns the default token when nothing is stored, so in
            // that case the builder opens with that token rather than an empty expression.
            var currentValue = GroupEmailPrefixTemplate;

            string[] parts = tagAndPropertyName.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = string.Empty;
            string constuctedPropertyName = string.Empty;
            string appendPSParamterName = string.Empty;
            if (parts.Count() >= 2)
                tag = parts[1].Trim();
            if (parts.Count() >= 3)
                constuctedPropertyName = parts[2].Trim();
            if (parts.Count() >= 4)
                appendPSParamterName = parts[3].Trim();

            Task.Factory.StartNew(() =>
            {
                if (!string.IsNullOrWhiteSpace(valuePickerOption) && PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    List<string> props = new List<string>();
                    var parentId = Guid.Empty;

                    var pickerData = PolicyManager.Common.Misc.PickerHelper.ParseString(valuePickerOption);
                    if (pickerData != null)
                    {
                        var filter = string.Empty;
                        props = RootNode.GetRootNode().CommunicationManager.GetPropertiesList(parentId, valuePickerOption, filter);
                    }

                    props = props.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().OrderBy(z => z).ToList();
                    possibleValues = string.Join(",", props);
                }
            }).ContinueWith(x =>
            {
                ExpressionBuilderDlg dlg = new ExpressionBuilderDlg();
                dlg.Owner = Hwnd;
                ExpressionBuilderViewModel dlgVM = new ExpressionBuilderViewModel(dlg, currentValue ?? "", possibleValues, constuctedPropertyName, appendPSParamterName);
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                string result = dlgVM.GetExpressionHolder(tag);
                string newGroupNameTemp = null;
                if (string.IsNullOrWhiteSpace(result))
                {
                    UpdateGroupEmailPrefixComboBox(string.Empty);
                    newGroupNameTemp = string.Empty;
                }
                else
                {
                    var v = result.Trim().Replace("\r", "").Replace("\n", "");
                    UpdateGroupEmailPrefixComboBox(v);
                    newGroupNameTemp = v;
                }
                Notify("GroupEmailPrefixTemplateItems");
                this.GroupEmailPrefixTemplate = newGroupNameTemp;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);


        /// <summary>
        /// Same flow as BuildGroupNameCommand for the alias template.
        /// </summary>
        public ICommand BuildGroupAliasCommand => new RCommand(delegate
        {
            string valuePickerOption = "#DataType~~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
            string tagAndPropertyName = "GenerationRuleExpressionBuilder,PS,Group alias";

            var r = GroupPolicyRule as PSFamilyGroupPolicyRule;
            if (r != null && r.FamilySettings != null)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(r.FamilySettings.FamilyGroupTemplate.AttributeName, "Manager") == 0)
                {
                    valuePickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~FamilyGroupName,GroupByPropertyName,GroupByPropertyValue~";
                }
            }

            var possibleValues = string.Empty;
            // Like the prefix, GroupAliasTemplate substitutes the default token when nothing is
            // stored, so the builder is seeded with it.
            var currentValue = GroupAliasTemplate;

            string[] parts = tagAndPropertyName.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = string.Empty;
            string constuctedPropertyName = string.Empty;
            string appendPSParamterName = string.Empty;
            if (parts.Count() >= 2)
                tag = parts[1].Trim();
            if (parts.Count() >= 3)
                constuctedPropertyName = parts[2].Trim();
            if (parts.Count() >= 4)
                appendPSParamterName = parts[3].Trim();

            Task.Factory.StartNew(() =>
            {
                if (!string.IsNullOrWhiteSpace(valuePickerOption) && PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    List<string> props = new List<string>();
                    var parentId = Guid.Empty;

                    var pickerData = PolicyManager.Common.Misc.PickerHelper.ParseString(valuePickerOption);
                    if (pickerData != null)
                    {
                        var filter = string.Empty;
                        props = RootNode.GetRootNode().CommunicationManager.GetPropertiesList(parentId, valuePickerOption, filter);
                    }

                    props = props.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().OrderBy(z => z).ToList();
                    possibleValues = string.Join(",", props);
                }
            }).ContinueWith(x =>
            {
                ExpressionBuilderDlg dlg = new ExpressionBuilderDlg();
                dlg.Owner = Hwnd;
                ExpressionBuilderViewModel dlgVM = new ExpressionBuilderViewModel(dlg, currentValue ?? "", possibleValues, constuctedPropertyName, appendPSParamterName);
                dlg.DataContext = dlgVM;
                var stat = dlg.ShowDialog();
                if (!stat.GetValueOrDefault())
                    return;
                string result = dlgVM.GetExpressionHolder(tag);
                string newGroupNameTemp = null;
                if (string.IsNullOrWhiteSpace(result))
                {
                    UpdateGroupAliasComboBox(string.Empty);
                    newGroupNameTemp = string.Empty;
                }
                else
                {
                    var v = result.Trim().Replace("\r", "").Replace("\n", "");
                    UpdateGroupAliasComboBox(v);
                    newGroupNameTemp = v;
                }
                Notify("GroupAliasTemplateItems");
                this.GroupAliasTemplate = newGroupNameTemp;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);


        /// <summary>
        /// Opens the AD user picker on the UI context. If the picker reports no selection, nothing
        /// changes. Otherwise the owner list is rebuilt to include the picked name and GroupsOwner
        /// is set; GroupsOwnerId is left as it was.
        /// </summary>
        public ICommand BuildGroupsOwnerCommand => new RCommand(delegate
        {
            Task.Factory.StartNew(() =>
            {
            }).ContinueWith(x =>
            {
                if (!PickersProvider.ShowADUserPicker(Hwnd, out string info))
                    return;
                UpdateGroupOwnerComboBox(info);
                Notify("");
                this.GroupsOwner = info;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }, () => true);
        /// <summary>
        /// Loads the "Office365Ext" extension and cmdlet lists in the background, with the same
        /// filtering and error reporting as BuildCreateInAUCommand, then opens the user picker on
        /// the UI context.
        /// </summary>
        public ICommand BuildO365GroupsOwnerCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;

            try
            {
                Task.Factory.StartNew(() =>
                {
                    // IsBusy on the root node's parent view model is raised for the load and
                    // cleared first thing in the continuation, which runs whether or not the load
                    // threw.
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "Office365Ext", true) == 0).ToList();
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    // The picker returns the owner name and, through extVal, its identifier. Both
                    // are stored, whereas the AD picker command sets only the name.
                    var pickItem = PickersProvider.ShowO365UserPicker(Hwnd, listAllCmdLets, listExtension, out string extVal);
                    UpdateGroupOwnerComboBox(pickItem);
                    Notify("");
                    this.GroupsOwner = pickItem;
                    this.GroupsOwnerId = extVal;

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);

        /// <summary>
        /// Optionally saves the rule, then requests a preview of the groups it would produce and
        /// shows the rows in PreviewResults. When CanShowCancelCommand() is false, no save is
        /// attempted.
        /// </summary>
        public ICommand PreviewGroupsRuleCommand => new RCommand(delegate
        {
            var rule = BaseRule;
            var st = DoNotShowStatus.Get(Properties.Resources.SaveChangesBeforeRunRule);
            if (CanShowCancelCommand())
            {
                var cancel = false;
                // A remembered Yes, stored when the box was ticked together with Yes, skips the
                // question and saves straight away. A ticked box with any other answer is not
                // remembered.
                if (st.MbResult != MessageBoxResult.Yes)
                {
                    bool isChecked;
                    MessageBoxResult result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.SaveChangesBeforeRunRule, out isChecked);
                    if (isChecked && result == MessageBoxResult.Yes)
                    {
                        DoNotShowStatus.Set(Properties.Resources.SaveChangesBeforeRunRule, new Status() { IsChecked = isChecked, MbResult = result });
                    }

                    // Any answer other than Yes only skips the save; execution still continues to
                    // the preview below.
                    if (result != MessageBoxResult.Yes)
                    {
                        cancel = true;
                    }
                }

                if (!cancel)
                {
                    // A failed save stops the command before any preview is requested.
                    if (!Save(false))
                        return;
                }
            }

            try
            {
                List<PpObj> data = new List<PpObj>();
                string error = string.Empty;
                Task.Factory.StartNew(() =>
                {
                    // IsBusy is set inside the background task and cleared in the continuation,
                    // which runs even if PreviewGroup threw.
                    IsBusy = true;
                    RuleExecutionContext ruleExecutionContext = new RuleExecutionContext()
                    {
                        Flags = ExecutionFlagsEnum.Preview | ExecutionFlagsEnum.FGGroupsPreview
                    };
                    // The preview is requested by _rule.RuleId, with FGGroupsPreview combined with
                    // the Preview flag.
                    data = CommunicationManager.PreviewGroup(_rule.RuleId, ruleExecutionContext, out error);
                }).ContinueWith(x =>
                {
                    IsBusy = false;
                    // A non-blank error is shown shortened by LimitText, and no results dialog
                    // opens.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                    }
                    else
                    {
                        // Column list for the results grid; the membership preview uses the same
                        // list with a leading Member column.
                        string cols = "KeyAttrValue~Property Value,GroupName~Group Name,Operation,GroupLocation~Group Location";
                        var dlg = new PreviewResults(data, CommunicationManager, cols);
                        dlg.Owner = Hwnd;
                        dlg.ShowDialog();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
            // This Notify runs as soon as the preview task is scheduled, before any results
            // arrive.
            Notify("");
        }, ShowPreviewGroupsRuleCommand);

        /// <summary>
        /// Identical to PreviewGroupsRuleCommand except for the FGMembershipPreview flag and the
        /// extra Member column.
        /// </summary>
        public ICommand PreviewGroupsMembershipRuleCommand => new RCommand(delegate
        {
            var rule = BaseRule;
            var st = DoNotShowStatus.Get(Properties.Resources.SaveChangesBeforeRunRule);
            if (CanShowCancelCommand())
            {
                var cancel = false;
                if (st.MbResult != MessageBoxResult.Yes)
                {
                    bool isChecked;
                    MessageBoxResult result = FlatMessageBoxViewModel.ShowQuestionChecked(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.SaveChangesBeforeRunRule, out isChecked);
                    if (isChecked && result == MessageBoxResult.Yes)
                    {
                        DoNotShowStatus.Set(Properties.Resources.SaveChangesBeforeRunRule, new Status() { IsChecked = isChecked, MbResult = result });
                    }

                    if (result != MessageBoxResult.Yes)
                    {
                        cancel = true;
                    }
                }

                if (!cancel)
                {
                    if (!Save(false))
                        return;
                }
            }

            try
            {
                List<PpObj> data = new List<PpObj>();
                string error = string.Empty;
                Task.Factory.StartNew(() =>
                {
                    IsBusy = true;
                    RuleExecutionContext ruleExecutionContext = new RuleExecutionContext()
                    {
                        Flags = ExecutionFlagsEnum.Preview | ExecutionFlagsEnum.FGMembershipPreview
                    };
                    data = CommunicationManager.PreviewGroup(_rule.RuleId, ruleExecutionContext, out error);
                }).ContinueWith(x =>
                {
                    IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                    }
                    else
                    {
                        string cols = "Member,KeyAttrValue~Property Value,GroupName~Group Name,Operation,GroupLocation~Group Location";
                        var dlg = new PreviewResults(data, CommunicationManager, cols);
                        dlg.Owner = Hwnd;
                        dlg.ShowDialog();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
            Notify("");
        }, ShowPreviewGroupsRuleCommand);

        /// <summary>
        /// Loads the "PM.Ext.AD" extension and cmdlet lists in the background, then opens the
        /// object picker and adds the picked entry to AcceptMessagesFrom.
        /// </summary>
        public ICommand BuildAcceptMessagesFromCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            try
            {
                Task.Factory.StartNew(() =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "PM.Ext.AD", true) == 0).ToList();
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    var pickItem = PickersProvider.ShowObjectMFPicker(Hwnd, listAllCmdLets, listExtension);
                    // An empty list takes the pick as it is; otherwise a non-blank pick is
                    // appended after a semicolon. Example: "GroupA" plus a pick of "GroupB" gives
                    // "GroupA;GroupB", while a blank pick leaves "GroupA" unchanged.
                    if (string.IsNullOrWhiteSpace(AcceptMessagesFrom))
                    {
                        AcceptMessagesFrom = pickItem;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(pickItem))
                        {
                            AcceptMessagesFrom += ";" + pickItem;
                        }
                    }
                    // AcceptMessagesFrom does not notify by itself, so this call is what refreshes
                    // the view.
                    Notify("");

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);

        /// <summary>
        /// Same as BuildAcceptMessagesFromCommand, but for DeclineMessagesFrom.
        /// </summary>
        public ICommand BuildDeclineMessagesFromCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            try
            {
                Task.Factory.StartNew(() =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "PM.Ext.AD", true) == 0).ToList();
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    var pickItem = PickersProvider.ShowObjectMFPicker(Hwnd, listAllCmdLets, listExtension);
                    // Same append rule as the accept list: replace when empty, otherwise append a
                    // non-blank pick after a semicolon.
                    if (string.IsNullOrWhiteSpace(DeclineMessagesFrom))
                    {
                        DeclineMessagesFrom = pickItem;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(pickItem))
                        {
                            DeclineMessagesFrom += ";" + pickItem;
                        }
                    }
                    Notify("");

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);

        /// <summary>
        /// Office 365 version of the accept command: it loads "Office365Ext" and uses
        /// ShowO365ObjectMFPicker, but appends to the same AcceptMessagesFrom field.
        /// </summary>
        public ICommand BuildO365AcceptMessagesFromCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            try
            {
                Task.Factory.StartNew(() =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "Office365Ext", true) == 0).ToList();
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    var pickItem = PickersProvider.ShowO365ObjectMFPicker(Hwnd, listAllCmdLets, listExtension);
                    // The same empty-or-append rule as the AD accept command.
                    if (string.IsNullOrWhiteSpace(AcceptMessagesFrom))
                    {
                        AcceptMessagesFrom = pickItem;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(pickItem))
                        {
                            AcceptMessagesFrom += ";" + pickItem;
                        }
                    }
                    Notify("");

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);

        /// <summary>
        /// Office 365 version of the decline command, writing to the same DeclineMessagesFrom field
        /// as the AD one.
        /// </summary>
        public ICommand BuildO365DeclineMessagesFromCommand => new RCommand(delegate
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            try
            {
                Task.Factory.StartNew(() =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);
                    listExtension = listExtension.Where(ext => string.Compare(ext.Id, "Office365Ext", true) == 0).ToList();
                    listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);

                }).ContinueWith(x =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        var info = string.Format(Properties.Resources.Error_loadCommands, error);
                        if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                        {
                            bool isChecked;
                            MessageBoxResult result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(info), out isChecked);
                            if (isChecked)
                            {
                                DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = result });
                            }
                        }
                    }

                    var pickItem = PickersProvider.ShowO365ObjectMFPicker(Hwnd, listAllCmdLets, listExtension);
                    // The same empty-or-append rule as the other message-from commands.
                    if (string.IsNullOrWhiteSpace(DeclineMessagesFrom))
                    {
                        DeclineMessagesFrom = pickItem;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(pickItem))
                        {
                            DeclineMessagesFrom += ";" + pickItem;
                        }
                    }
                    Notify("");

                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }, () => true);

        /// <summary>
        /// Can-execute predicate for both preview commands; it returns true, so they are always
        /// enabled.
        /// </summary>
        bool ShowPreviewGroupsRuleCommand()
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the container list as the placeholder followed by value, if value differs from
        /// the placeholder in both key and value, compared case-insensitively. A pair matching the
        /// placeholder in either part is not listed.
        /// </summary>
        void UpdateCreateGroupsInComboBox(KeyValuePair<string, string> value)
        {
            var items = new List<KeyValuePair<string, string>>() { AUDef };
            if (!StringComparer.OrdinalIgnoreCase.Equals(value.Value, AUDef.Value) && !StringComparer.OrdinalIgnoreCase.Equals(value.Key, AUDef.Key))
                items.Add(value);

            createGroupsInAUItems = new ObservableCollection<KeyValuePair<string, string>>(items);
        }

        /// <summary>
        /// Rebuilds the owner list: the default-connection entry, the manager entry while
        /// GroupByProperty is Manager, and value as its own entry when it is non-blank and matches
        /// neither sentinel token case-insensitively. Example: grouping by Manager with value
        /// "owner1" gives three entries; grouping by "Department" with value ManagerAccount gives
        /// one.
        /// </summary>
        void UpdateGroupOwnerComboBox(string value)
        {
            List<PV> items = new List<PV>() { GroupsOwnerDef };
            if (StringComparer.OrdinalIgnoreCase.Equals(GroupByProperty, FGDefaultValues.Manager))
            {
                items.Add(GroupsOwnerManagerDef);
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, GroupsOwnerDef.Value) && !StringComparer.OrdinalIgnoreCase.Equals(value, GroupsOwnerManagerDef.Value))
                    items.Add(new PV() { Name = value, Value = value });
            }
            groupsOwnerItems = new ObservableCollection<PV>(items);
        }

        /// <summary>
        /// The default entry's label is parsed from the default template, so it is null unless that
        /// template contains the expression marker and a DisplayName element. A custom value equal
        /// to the default, ignoring case, is not added twice.
        /// </summary>
        void UpdateGroupNameComboBox(string value)
        {
            string defValue = GetGroupName();
            List<PV> items = new List<PV>() { new PV() { Name = ParseGroupDisplayName(defValue), Value = defValue } };
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, defValue))
                    items.Add(new PV() { Name = ParseGroupDisplayName(value), Value = value });
            }
            groupNameItems = new ObservableCollection<PV>(items);
        }

        /// <summary>
        /// The default entry is labelled with the default list's Key, while a custom value is
        /// labelled by ParseGroupDisplayName, which gives null for text without the expression
        /// marker.
        /// </summary>
        void UpdateGroupDisplayNameComboBox(string value)
        {
            string defValue = GetGroupDisplayName();
            List<PV> items = new List<PV>() { new PV() { Name = GroupDisplayNameTemplatesDef[0].Key, Value = defValue } };
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, defValue))
                    items.Add(new PV() { Name = ParseGroupDisplayName(value), Value = value });
            }
            groupDisplayNameItems = new ObservableCollection<PV>(items);
        }
        /// <summary>
        /// Same construction as the display-name list, for the pre-Windows 2000 template.
        /// </summary>
        void UpdateGroupName2000ComboBox(string value)
        {
            string defValue = GetGroupName2000();
            List<PV> items = new List<PV>() { new PV() { Name = GroupName2000TemplatesDef[0].Key, Value = defValue } };
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, defValue))
                    items.Add(new PV() { Name = ParseGroupDisplayName(value), Value = value });
            }
            groupName2000Items = new ObservableCollection<PV>(items);
        }

        /// <summary>
        /// Same construction for the email prefix, labelled with the prefix default's Key.
        /// </summary>
        void UpdateGroupEmailPrefixComboBox(string value)
        {
            string defValue = GetGroupEmailPrefix();
            List<PV> items = new List<PV>() { new PV() { Name = GroupEmailPrefixTemplatesDef[0].Key, Value = defValue } };
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, defValue))
                    items.Add(new PV() { Name = ParseGroupDisplayName(value), Value = value });
            }
            groupEmailPrefixItems = new ObservableCollection<PV>(items);
        }

        /// <summary>
        /// Same construction for the alias, labelled with the alias default's Key.
        /// </summary>
        void UpdateGroupAliasComboBox(string value)
        {
            string defValue = GetGroupAlias();
            List<PV> items = new List<PV>() { new PV() { Name = GroupAliasTemplateDef[0].Key, Value = defValue } };
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(value, defValue))
                    items.Add(new PV() { Name = ParseGroupDisplayName(value), Value = value });
            }
            groupAliasTemplateItems = new ObservableCollection<PV>(items);
        }

        /// <summary>
        /// Extracts a label for a template stored as expression XML. It returns null for blank
        /// input, for text without the GenerationExpresionRule marker (spelled as the code spells
        /// it), and for anything the XML reader cannot parse.
        /// </summary>
        string ParseGroupDisplayName(string val)
        {
            if (string.IsNullOrWhiteSpace(val))
                return null;

            // Either marker form must occur, as an element with attributes or self-closed;
            // otherwise plain-text templates return null without being parsed.
            if (val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) == -1 &&
                val.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) == -1)
                return null;

            try
            {
                // Line breaks are removed before parsing, as the builder commands also do before
                // storing.
                val = val.Trim().Replace("\r", "").Replace("\n", "");
                using (var xmlReader = XmlReader.Create(new StringReader(val)))
                {
                    // Moves to the first DisplayName element anywhere in the text. If there is
                    // none, the reader ends up at end of input and ReadElementContentAsString
                    // throws, which the catch below turns into null.
                    xmlReader.ReadToFollowing("DisplayName");
                    xmlReader.MoveToElement();
                    return xmlReader.ReadElementContentAsString();
                }
            }
            catch (Exception ex)
            {
                // Failures, including malformed XML, are passed to Trace and the method returns
                // null, so a bad template only loses its label.
                PM.GetLog().Trace(ex, "[ParseGroupDisplayName failed]");
            }
            return null;
        }

    }
}
