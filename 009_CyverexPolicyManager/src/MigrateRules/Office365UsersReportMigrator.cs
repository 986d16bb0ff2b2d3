/*
 * Migrates users-report rules from MSOnline-style property names to Microsoft Graph names. A
 * static, case-insensitive table maps each old property to a Graph name or, for BlockCredential,
 * to a PowerShell expression. The constructor copies that table into a per-instance
 * select-and-sort table with two changes. InitMigrators assigns a handler to each old variable:
 * most fields are copied unchanged, the free filter goes through MigrateMsolPostFilter, and the
 * property lists go through MigrateSelectAndSortProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    // Keep this class not sealed, as we'll derive from it for other rules (like guests and recently created)
    internal class Office365UsersReportMigrator : RuleMigratorBase
    {
        /// <summary>
        /// Passed as additionalProperties for FormSelectProperties. It becomes the whole value when
        /// the old selection is empty; otherwise it is handed to PropertyMigrator together with
        /// RemoveProperties.
        /// </summary>
        protected const string AdditionalProperties = "Sync Status,createdDateTime";
        protected const string RemoveProperties = "PasswordNeverExpires,LicenseReconciliationNeeded";

        /// <summary>
        /// Filter translation table. Keys are old property names, matched case-insensitively. Each
        /// value gives either a Graph property Name or, where no single property fits, an
        /// Expression: BlockCredential becomes (-not $_.AccountEnabled) because a block is the
        /// inverse of the enabled flag. SignInName and UserPrincipalName both map to
        /// userPrincipalName.
        /// </summary>
        static readonly Dictionary<string, FilterPropertyValue> MsolGraphPropertyForFiltersMap = new Dictionary<string, FilterPropertyValue>(StringComparer.OrdinalIgnoreCase)
        {
            {"AlternateEmailAddresses",  new FilterPropertyValue(){ Name="otherMails" }},
            {"BlockCredential",  new FilterPropertyValue(){ Expression="(-not $_.AccountEnabled)" }},
            {"City",  new FilterPropertyValue(){ Name="city" }},
            {"Country",  new FilterPropertyValue(){ Name="country" }},
            {"Department",  new FilterPropertyValue(){ Name="department" }},
            {"DirSyncProvisioningErrors",  new FilterPropertyValue(){ Name="onPremisesProvisioningErrors" }},
            {"DisplayName",  new FilterPropertyValue(){ Name="DisplayName" }},
            {"Fax",  new FilterPropertyValue(){ Name="faxNumber" }},
            {"FirstName",  new FilterPropertyValue(){ Name="givenName" }},
            {"ImmutableId",  new FilterPropertyValue(){ Name="onPremisesImmutableId" }},
            {"IsLicensed",  new FilterPropertyValue(){ Name="IsLicensed" }},
            {"LastDirSyncTime",  new FilterPropertyValue(){ Name="onPremisesLastSyncDateTime" }},
            {"LastName",  new FilterPropertyValue(){ Name="surname" }},
            {"LastPasswordChangeTimestamp",  new FilterPropertyValue(){ Name="lastPasswordChangeDateTime" }},
            {"MobilePhone",  new FilterPropertyValue(){ Name="mobilePhone" }},
            {"ObjectId",  new FilterPropertyValue(){ Name="id" }},
            {"Office",  new FilterPropertyValue(){ Name="officeLocation" }},
            {"PhoneNumber",  new FilterPropertyValue(){ Name="businessPhones" }},
            {"PostalCode",  new FilterPropertyValue(){ Name="postalCode" }},
            {"PreferredDataLocation",  new FilterPropertyValue(){ Name="preferredDataLocation" }},
            {"PreferredLanguage",  new FilterPropertyValue(){ Name="preferredLanguage" }},
            {"SignInName",  new FilterPropertyValue(){ Name="userPrincipalName" }},
            {"State",  new FilterPropertyValue(){ Name="state" }},
            {"StreetAddress",  new FilterPropertyValue(){ Name="streetAddress" }},
            {"Title",  new FilterPropertyValue(){ Name="jobTitle" }},
            {"UsageLocation",  new FilterPropertyValue(){ Name="usageLocation" }},
            {"UserPrincipalName",  new FilterPropertyValue(){ Name="userPrincipalName" }},
            {"UserType",  new FilterPropertyValue(){ Name="userType" }},
            {"WhenCreated",  new FilterPropertyValue(){ Name="createdDateTime" }}
        };

        /// <summary>
        /// Filter table plus the select/sort differences; readonly, and filled once per instance by
        /// the constructor.
        /// </summary>
        protected readonly Dictionary<string, FilterPropertyValue> MsolGraphPropertyForSelectAndSortMap;

        public Office365UsersReportMigrator()
        {
            // The static map is copied first, so the overrides below change only this instance's
            // table and never the filter map.
            this.MsolGraphPropertyForSelectAndSortMap = new Dictionary<string, FilterPropertyValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var mfm in MsolGraphPropertyForFiltersMap)
            {
                this.MsolGraphPropertyForSelectAndSortMap.Add(mfm.Key, mfm.Value);
            }

            // A column or sort key needs a property rather than an expression, so BlockCredential
            // maps to plain AccountEnabled here. Its values are then the inverse of the old ones.
            this.MsolGraphPropertyForSelectAndSortMap["BlockCredential"] = new FilterPropertyValue() { Name = "AccountEnabled" };
            // PasswordNeverExpires has no filter entry; the indexer adds it because the key is
            // absent from the copied map.
            this.MsolGraphPropertyForSelectAndSortMap["PasswordNeverExpires"] = new FilterPropertyValue() { Name = "PasswordNeverExpires" };
        }

        /// <summary>
        /// Rewrites a select or sort property list. The new variable is looked up by NewName but,
        /// when missing, created with the old variable's id. An empty or PowerShell-null old value
        /// is replaced by additionalProperties when that is non-blank and kept as is otherwise. Any
        /// other value is translated through PropertyMigrator with this instance's select/sort
        /// table.
        /// </summary>
        protected void MigrateSelectAndSortProperties(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables, string additionalProperties, string propertiesToRemove = null)
        {
            var newVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName)) : null;
            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = oldVar.Id };
                newVariables.Add(newVar);
            }

            var migrateValue = oldVar.Val;

            // With the users-report defaults, an empty Properties to display becomes "Sync
            // Status,createdDateTime", while an empty Sort by, whose additionalProperties is null,
            // keeps its old value.
            if (string.IsNullOrWhiteSpace(migrateValue) || MigratorHelpers.IsPsNullValue(migrateValue))
            {
                // If nothing selected: we'll use default.
                if (!string.IsNullOrWhiteSpace(additionalProperties))
                {
                    newVar.Val = additionalProperties;
                }
                else
                {
                    newVar.Val = oldVar.Val;
                }

                return;
            }

            // properties has ShowAs
            bool reverseNames = false;
            // The flag depends only on NewName, compared ordinally and case-sensitively, so any
            // variable migrated into FormSort gets reversed name handling.
            if (migrateVariableContext.NewName == FormSort)
            {
                // inverted
                reverseNames = true;
            }

            // A new PropertyMigrator is built on each call, reading the shared per-instance
            // select/sort table.
            var migrator = new PropertyMigrator(MsolGraphPropertyForSelectAndSortMap);
            newVar.Val = migrator.Migrate(migrateValue, additionalProperties, propertiesToRemove, reverseNames);
        }

        /// <summary>
        /// Converts the free-form post filter. Empty or PowerShell-null values are copied
        /// unchanged. A value that ConditionObjectHolder recognises as a condition is parsed from
        /// XML, rewritten with the filter table, and serialised back to XML. Any other text goes to
        /// FilterMigrator. Both paths use the static filter map, so BlockCredential becomes the
        /// negated AccountEnabled expression there.
        /// </summary>
        protected void MigrateMsolPostFilter(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName)) : null;
            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = oldVar.Id };
                newVariables.Add(newVar);
            }

            var migrateValue = oldVar.Val;

            if (string.IsNullOrWhiteSpace(migrateValue) || MigratorHelpers.IsPsNullValue(migrateValue))
            {
                // If nothing selected: we'll use default.
                newVar.Val = oldVar.Val;
                return;
            }

            // post filter has extra levels
            if (ConditionObjectHolder.IsCondition(migrateValue))
            {
                // The condition path returns early so that the XML value never reaches the
                // plain-text FilterMigrator below.
                var migrator = new ConditionObjectMigrator(MsolGraphPropertyForFiltersMap);
                var co = ConditionObjectHolder.FromXml(migrateValue);

                newVar.Val = migrator.Migrate(co).ToXml();
                return;
            }

            var postFilterMigrator = new FilterMigrator(MsolGraphPropertyForFiltersMap);
            newVar.Val = postFilterMigrator.Migrate(migrateValue);
        }

        /// <summary>
        /// Default users-report table: every field keeps its name, and all fields except the filter
        /// and the two property lists are copied with MigrateVariableAsIs.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                [FormEnabledFilter] = new MigrateVariableContext()
                {
                    OldName = FormEnabledFilter,
                    NewName = FormEnabledFilter,
                    OldDisplayName = "Account status",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormCMDFilter] = new MigrateVariableContext()
                {
                    OldName = FormCMDFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Display Name/Email starts with",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormTitleFilter] = new MigrateVariableContext()
                {
                    OldName = FormTitleFilter,
                    NewName = FormTitleFilter,
                    OldDisplayName = "Filter by Title",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormDepartmentFilter] = new MigrateVariableContext()
                {
                    OldName = FormDepartmentFilter,
                    NewName = FormDepartmentFilter,
                    OldDisplayName = "Filter by Department",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormCityFilter] = new MigrateVariableContext()
                {
                    OldName = FormCityFilter,
                    NewName = FormCityFilter,
                    OldDisplayName = "Filter by City",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormStateFilter] = new MigrateVariableContext()
                {
                    OldName = FormStateFilter,
                    NewName = FormStateFilter,
                    OldDisplayName = "Filter by State",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormCountryFilter] = new MigrateVariableContext()
                {
                    OldName = FormCountryFilter,
                    NewName = FormCountryFilter,
                    OldDisplayName = "Filter by Country",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormUsageLocationFilter] = new MigrateVariableContext()
                {
                    OldName = FormUsageLocationFilter,
                    NewName = FormUsageLocationFilter,
                    OldDisplayName = "Filter by Usage Location",
                    MigrateVariable = this.MigrateVariableAsIs
                },
                [FormFilter] = new MigrateVariableContext()
                {
                    OldName = FormFilter,
                    NewName = FormFilter,
                    OldDisplayName = "Filter",
                    MigrateVariable = this.MigrateMsolPostFilter
                },
                [FormSelectProperties] = new MigrateVariableContext()
                {
                    OldName = FormSelectProperties,
                    NewName = FormSelectProperties,
                    OldDisplayName = "Properties to display",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nv) =>
                    {
                        // Supplies the Sync Status and createdDateTime defaults, and passes
                        // PasswordNeverExpires and LicenseReconciliationNeeded as the properties
                        // to remove.
                        this.MigrateSelectAndSortProperties(mc, mvc, ov, nv, Office365UsersReportMigrator.AdditionalProperties, Office365UsersReportMigrator.RemoveProperties);
                    }
                },
                [FormSort] = new MigrateVariableContext()
                {
                    OldName = FormSort,
                    NewName = FormSort,
                    OldDisplayName = "Sort by",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nv) =>
                    {
                        // Sort by is in Graph style: need to migrate again.
                        this.MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null);
                    }
                },
                [FormMaxResults] = new MigrateVariableContext()
                {
                    OldName = FormMaxResults,
                    NewName = FormMaxResults,
                    OldDisplayName = "Limit query for Office 365",
                    MigrateVariable = this.MigrateVariableAsIs
                }
            };
        }
    }
}
