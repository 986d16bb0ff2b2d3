/*
 * Migrates saved queries on group members to the newer rule form through the same RuleMigratorBase
 * hooks. PreSetQueryVariablesOnNewRule fixes FormMembershipType, and InitMigrators binds each old
 * variable to a handler. Old group type values are translated to GroupType member names. The
 * post-query filter is rewritten through one property name map that both the condition-object path
 * and the plain-filter path share. The two property-list settings accept one exact old value each
 * and throw NotMigratedParamException for any other value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365GroupMembersDistributionSecurityMigrator : RuleMigratorBase
    {
        /// <summary>
        /// Maps old property names to new ones for filter rewriting, looked up without regard to
        /// case. Three names stay the same; EmailAddress becomes Mail and LastDirSyncTime becomes
        /// onPremisesLastSyncDateTime. The map is static and read-only, so every migrator built
        /// from it reads the same instance.
        /// </summary>
        private static readonly Dictionary<string, FilterPropertyValue> MsolGraphPropertyForFiltersMap = new Dictionary<string, FilterPropertyValue>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "Description",
                new FilterPropertyValue()
                {
                    Name = "Description",
                }
            },
            {
                "DisplayName",
                new FilterPropertyValue()
                {
                    Name = "DisplayName",
                }
            },
            {
                "EmailAddress",
                new FilterPropertyValue()
                {
                    Name = "Mail",
                }
            },
            {
                "LastDirSyncTime",
                new FilterPropertyValue()
                {
                    Name = "onPremisesLastSyncDateTime",
                }
            },
            {
                "GroupType",
                new FilterPropertyValue()
                {
                    Name = "GroupType",
                }
            }
        };

        /// <summary>
        /// Finds the target variable by NewName, but a variable it has to create takes oldVar.Id as
        /// its Id.
        /// </summary>
        private void MigrateMsolPostFilter(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVar == null)
            {
                // The variable is added before its value is set, so even the early return for
                // blank input leaves it in the list.
                newVariables.Add(newVar = new ExtSetVal { Id = oldVar.Id });
            }

            var oldVarVal = oldVar.Val;
            // Blank values, and values MigratorHelpers.IsPsNullValue accepts, are copied
            // unchanged, so neither migrator below ever receives them.
            if (string.IsNullOrWhiteSpace(oldVarVal) || MigratorHelpers.IsPsNullValue(oldVarVal))
            {
                newVar.Val = oldVar.Val;
                return;
            }

            // A value that ConditionObjectHolder.IsCondition recognises is parsed from XML,
            // migrated with the map and written back as XML. Any other text goes through
            // FilterMigrator as a string. Both paths use the same map, so one edit to it changes
            // both.
            if (ConditionObjectHolder.IsCondition(oldVarVal))
            {
                var migrator = new ConditionObjectMigrator(MsolGraphPropertyForFiltersMap);
                newVar.Val = migrator.Migrate(ConditionObjectHolder.FromXml(oldVarVal)).ToXml();
            }
            else
            {
                var migrator = new FilterMigrator(MsolGraphPropertyForFiltersMap);
                newVar.Val = migrator.Migrate(oldVarVal);
            }
        }

        /// <summary>
        /// Only FormMembershipType is forced here, overwriting any value present. FormGroupType
        /// comes from the old rule through MigrateGroupTypeFilter, not from a fixed value as in the
        /// team member migrator.
        /// </summary>
        protected override void PreSetQueryVariablesOnNewRule(MigrateContext migrateContext, List<ExtSetVal> newVariables)
        {
            // set empty variable migration values
            string varName = "FormMembershipType";
            string varVal = "DirectlyAssigned";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
            if (newVar == null)
            {
                newVar = new ExtSetVal { Id = varName };
                newVariables.Add(newVar);
            }

            newVar.Val = varVal;
        }

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // FormCMDFilter becomes FormDisplayNameContains, FormSelectPropertiesSourceOutput
            // becomes FormSelectProperties, and FormSelectPropertiesOutput becomes
            // FormSelectPropertiesMembers; the rest keep their names. Besides the property lists,
            // only FormGroupType and FormFilter get their values rewritten.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                ["FormGroupType"] = new MigrateVariableContext
                {
                    OldName = "FormGroupType",
                    NewName = "FormGroupType",
                    OldDisplayName = "Group type",
                    MigrateVariable = MigrateGroupTypeFilter
                },
                ["FormCMDFilter"] = new MigrateVariableContext
                {
                    OldName = "FormCMDFilter",
                    NewName = "FormDisplayNameContains",
                    OldDisplayName = "Search String",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormSelectPropertiesSourceOutput"] = new MigrateVariableContext
                {
                    OldName = "FormSelectPropertiesSourceOutput",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Returned Group Properties (Output)",
                    MigrateVariable = MigrateToDisplayPropertiesGroup
                },
                ["FormSelectPropertiesOutput"] = new MigrateVariableContext
                {
                    OldName = "FormSelectPropertiesOutput",
                    NewName = "FormSelectPropertiesMembers",
                    OldDisplayName = "Returned User Properties (Output)",
                    MigrateVariable = MigrateToDisplayPropertiesUser
                },
                ["FormFilter"] = new MigrateVariableContext
                {
                    OldName = "FormFilter",
                    NewName = "FormFilter",
                    OldDisplayName = "Filter",
                    MigrateVariable = MigrateMsolPostFilter
                },
                ["FormSort"] = new MigrateVariableContext
                {
                    OldName = "FormSort",
                    NewName = "FormSort",
                    OldDisplayName = "Sort by",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormMaxResults"] = new MigrateVariableContext
                {
                    OldName = "FormMaxResults",
                    NewName = "FormMaxResults",
                    OldDisplayName = "Maximum Returned Results",
                    MigrateVariable = MigrateVariableAsIs
                }
            };
        }

        /// <summary>
        /// Like the filter handler, it looks up by NewName but creates a missing variable under
        /// oldVar.Id, and it overwrites any value already there.
        /// </summary>
        private void MigrateGroupTypeFilter(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVar == null)
            {
                newVariables.Add(newVar = new ExtSetVal { Id = oldVar.Id });
            }

            // Uses nameof, so the text follows any rename of those GroupType members. For example,
            // 'MailEnabledSecurity' becomes 'MESecurity'. The checks are exact and case-sensitive:
            // 'distributionlist', null or any other value passes through unchanged.
            string newFilterVal = 
                (oldVar.Val == "DistributionList") ? nameof(GroupType.CloudDL) :
                (oldVar.Val == "MailEnabledSecurity") ? nameof(GroupType.MESecurity) :
                (oldVar.Val == "Security") ? nameof(GroupType.Security) :
                oldVar.Val;

            newVar.Val = newFilterVal;
        }

        /// <summary>
        /// Accepts only the exact old value 'Group Name' and writes 'DisplayName~Group Name' into
        /// FormSelectProperties, replacing any earlier value. 'Group Name,Mail' or a null old
        /// variable takes the exception branch.
        /// </summary>
        private void MigrateToDisplayPropertiesGroup(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [0]");

            var varName = "FormSelectProperties";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
            if (newVar == null)
            {
                newVar = new ExtSetVal { Id = varName };
                newVariables.Add(newVar);

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [1] new varName: {0}", varName);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [2] varName: {0}, newVar.Val: {1}", varName, newVar.Val ?? "null");

            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [3] oldVarName: {0}, oldVarVal: {1}", oldVarName, oldVarVal ?? "null");

            if (oldVarVal == "Group Name")
            {
                newVar.Val = "DisplayName~Group Name";

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [4] newVar.Val: {0}", newVar.Val ?? "null");
            }
            else
            {
                // The detailed message reaches only the trace log; the thrown exception's message
                // is empty, and the trace at 1000 is skipped.
                var msg = $"'Returned Group Properties (Output)' setting value '{oldVarVal}' need to be manually mapped.";
                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [5] Error: {0}", msg);

                throw new NotMigratedParamException(string.Empty);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [1000]");
        }

        /// <summary>
        /// The one accepted list is copied verbatim into FormSelectPropertiesMembers. It gets no
        /// '~' prefixes and is not appended to an existing value, as the team member handler's list
        /// is.
        /// </summary>
        private void MigrateToDisplayPropertiesUser(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [0]");

            var varName = "FormSelectPropertiesMembers";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
            if (newVar == null)
            {
                newVar = new ExtSetVal { Id = varName };
                newVariables.Add(newVar);

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [1] new varName: {0}", varName);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [2] varName: {0}, newVar.Val: {1}", varName, newVar.Val ?? "null");

            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [3] oldVarName: {0}, oldVarVal: {1}", oldVarName, oldVarVal ?? "null");

            // The comparison is ordinal and order-sensitive, so
            // 'UserPrincipalName,DisplayName,Department' or a list with an extra property is not
            // matched and leads to the exception below.
            if (oldVarVal == "DisplayName,UserPrincipalName,Department")
            {
                newVar.Val = "DisplayName,UserPrincipalName,Department";

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [4] newVar.Val: {0}", newVar.Val ?? "null");
            }
            else
            {
                var msg = $"'Returned User Properties (Output)' setting value '{oldVarVal}' need to be manually mapped.";
                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [5] Error: {0}", msg);

                throw new NotMigratedParamException(string.Empty);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [1000]");
        }
    }
}
