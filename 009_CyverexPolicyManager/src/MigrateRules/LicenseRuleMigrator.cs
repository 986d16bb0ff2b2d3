/*
 * Rewrites stored rule variables from an older property and value vocabulary into Microsoft Graph
 * user property names and new literal conventions, one variable per call. Each handler takes the
 * migrate context, the variable context, the old variable and the list of new variables. Most
 * handlers find or create the target variable whose Id matches NewName, ignoring case, and write
 * its Val. Filters go through ConditionObjectMigrator or FilterMigrator with the static filter
 * map, and select and sort lists go through PropertyMigrator with a per-instance map. License
 * actions are rewritten through LicenseActionMigrator from two license cache files read from disk,
 * and the flag handlers write fixed PowerShell literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Licenses;
using LicenseCache = Cyverex.PolicyManager.Common.License.LicenseCache;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Abstract base whose protected handlers are meant to be called by derived migrators, one
    /// handler per old variable they translate.
    /// </summary>
    abstract class LicenseRuleMigrator : RuleMigratorBase
    {
        /// <summary>
        /// Keys are old property names, matched ignoring case. A value with Name becomes a plain
        /// Graph property reference. A value with Expression becomes a PowerShell expression over
        /// $_, used where no single Graph property matches, for example BlockCredential and
        /// IsLicensed.
        /// </summary>
        private static readonly Dictionary<string, FilterPropertyValue> MsolGraphPropertyForFiltersMap = new Dictionary<string, FilterPropertyValue>(StringComparer.OrdinalIgnoreCase)
        {
            { "AlternateEmailAddresses", new FilterPropertyValue(){ Name="otherMails"} },
            { "BlockCredential", new FilterPropertyValue(){ Expression="(-not $_.AccountEnabled)"} },
            { "City", new FilterPropertyValue(){ Name="city"} },
            { "Country", new FilterPropertyValue(){ Name="country"} },
            { "Department", new FilterPropertyValue(){ Name="department"} },
            { "DirSyncProvisioningErrors", new FilterPropertyValue(){ Name="onPremisesProvisioningErrors"} },
            { "DisplayName", new FilterPropertyValue(){ Name="displayName"} },
            { "Fax", new FilterPropertyValue(){ Name="faxNumber"} },
            { "FirstName", new FilterPropertyValue(){ Name="givenName"} },
            { "ImmutableId", new FilterPropertyValue(){ Name="onPremisesImmutableId"} },
            { "IsLicensed", new FilterPropertyValue(){ Expression="($null -ne $_.assignedLicenses -and $_.assignedLicenses.Count -gt 0)"} },
            { "LastDirSyncTime", new FilterPropertyValue(){ Name="onPremisesLastSyncDateTime"} },
            { "LastName", new FilterPropertyValue(){ Name="surname"} },
            { "LastPasswordChangeTimestamp", new FilterPropertyValue(){ Name="lastPasswordChangeDateTime"} },
            { "MobilePhone", new FilterPropertyValue(){ Name="mobilePhone"} },
            { "ObjectId", new FilterPropertyValue(){ Name="id"} },
            { "Office", new FilterPropertyValue(){ Name="officeLocation"} },
            { "PhoneNumber", new FilterPropertyValue(){ Name="businessPhones"} },
            { "PostalCode", new FilterPropertyValue(){ Name="postalCode"} },
            { "PreferredDataLocation", new FilterPropertyValue(){ Name="preferredDataLocation"} },
            { "PreferredLanguage", new FilterPropertyValue(){ Name="preferredLanguage"} },
            { "SignInName", new FilterPropertyValue(){ Name="userPrincipalName"} },
            { "State", new FilterPropertyValue(){ Name="state"} },
            { "StreetAddress", new FilterPropertyValue(){ Name="streetAddress"} },
            { "Title", new FilterPropertyValue(){ Name="jobTitle"} },
            { "UsageLocation", new FilterPropertyValue(){ Name="usageLocation"} },
            { "UserPrincipalName", new FilterPropertyValue(){ Name="userPrincipalName"} },
            { "UserType", new FilterPropertyValue(){ Name="userType"} },
            { "WhenCreated", new FilterPropertyValue(){ Name="createdDateTime"} },
        };

        /// <summary>
        /// Built in the constructor, so each migrator instance has its own copy. It starts from the
        /// filter map but replaces the Expression entries, because a select or sort list takes
        /// property names.
        /// </summary>
        protected readonly Dictionary<string, FilterPropertyValue> MsolGraphPropertyForSelectAndSortMap = new Dictionary<string, FilterPropertyValue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Comma-separated entries in Name~Label form. Derived migrators can pass it as
        /// additionalProperties to MigrateSelectAndSortProperties.
        /// </summary>
        protected const string AdditionalProperties = "AssignLicenseAction~Licenses assigned,UnassignLicenseAction~Licenses unassigned,UpdateAppsAction~Apps updated,UsageLocation~Usage location,ActionStatus~Status,ErrorMessage~Message";

        protected LicenseRuleMigrator()
        {
            // Add cannot meet a duplicate key here, because the source map uses the same
            // case-insensitive comparer and so already holds unique keys.
            foreach (KeyValuePair<string, FilterPropertyValue> pair in MsolGraphPropertyForFiltersMap)
            {
                MsolGraphPropertyForSelectAndSortMap.Add(pair.Key, pair.Value);
            }

            // The indexer overwrites the copied Expression entry with a plain name. Add would
            // throw on this existing key.
            MsolGraphPropertyForSelectAndSortMap["BlockCredential"] = new FilterPropertyValue() { Name = "BlockCredential" };
            MsolGraphPropertyForSelectAndSortMap["IsLicensed"] = new FilterPropertyValue() { Name = "IsLicensed" };
            MsolGraphPropertyForSelectAndSortMap["LicensesNames"] = new FilterPropertyValue() { Name = "LicensesNames" };
            MsolGraphPropertyForSelectAndSortMap["PasswordNeverExpires"] = new FilterPropertyValue() { Name = "PasswordNeverExpires" };
            MsolGraphPropertyForSelectAndSortMap["PrimarySMTPAddress"] = new FilterPropertyValue() { Name = "PrimarySMTPAddress" };
            // Keys that contain spaces map to a Name~Label value, the same form as
            // AdditionalProperties.
            MsolGraphPropertyForSelectAndSortMap["Display Name"] = new FilterPropertyValue() { Name = "DisplayName~Display Name" };
            MsolGraphPropertyForSelectAndSortMap["First Name"] = new FilterPropertyValue() { Name = "FirstName~First Name" };
            MsolGraphPropertyForSelectAndSortMap["Last Name"] = new FilterPropertyValue() { Name = "LastName~Last Name" };
            MsolGraphPropertyForSelectAndSortMap["User Principal Name"] = new FilterPropertyValue() { Name = "UserPrincipalName~User Principal Name" };
        }

        /// <summary>
        /// Migrates a post-filter variable. XML condition objects are rebuilt through
        /// ConditionObjectMigrator and serialized back to XML, and any other text goes through
        /// FilterMigrator. Both use the filter map, so Expression entries stay available.
        /// </summary>
        protected void MigrateMsolPostFilter(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // The lookup ignores case, so an Id of "formfilter" matches a NewName of "FormFilter",
            // and repeated calls reuse one variable.
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                // The created variable takes NewName, so a later lookup by NewName finds it.
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName }; newVariables.Add(newVal);
            }

            string oldVarValue = oldVar.Val;
            // A blank value or a PowerShell null literal is copied unchanged, so no migrator ever
            // sees empty input.
            if (string.IsNullOrWhiteSpace(oldVarValue) || MigratorHelpers.IsPsNullValue(oldVarValue))
            {
                newVal.Val = oldVar.Val;
                return;
            }

            if (ConditionObjectHolder.IsCondition(oldVarValue))
            {
                ConditionObjectMigrator plainFilterMigrator = new ConditionObjectMigrator(MsolGraphPropertyForFiltersMap);
                newVal.Val = plainFilterMigrator.Migrate(ConditionObjectHolder.FromXml(oldVarValue)).ToXml();
            }
            else
            {
                FilterMigrator plainFilterMigrator = new FilterMigrator(MsolGraphPropertyForFiltersMap);
                newVal.Val = plainFilterMigrator.Migrate(oldVarValue);
            }
        }

        /// <summary>
        /// Only XML condition objects are migrated. Plain filter text leaves the target at its
        /// existing value, or at "$null" if the variable was created here.
        /// </summary>
        protected void MigrateMsolFormQueryCMDFilter(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            string oldValue = oldVar.Val;
            // These early returns happen before the lookup, so an empty value or this exact
            // default filter string creates no new variable at all.
            if(oldValue == null || string.IsNullOrWhiteSpace(oldValue) || oldValue == "{RecipientTypeDetails -eq \"UserMailbox\"}") return;
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                // A newly created variable starts as "$null", so it keeps a defined value when the
                // old value is not a condition.
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName, Val = "$null" }; newVariables.Add(newVal);
            }

            if (ConditionObjectHolder.IsCondition(oldValue))
            {
                ConditionObjectMigrator plainFilterMigrator = new ConditionObjectMigrator(MsolGraphPropertyForFiltersMap);
                newVal.Val = plainFilterMigrator.Migrate(ConditionObjectHolder.FromXml(oldValue)).ToXml();
            }
        }

        /// <summary>
        /// Handles the same cases as MigrateMsolPostFilter, except that the two IsLicensed filters
        /// listed below are dropped.
        /// </summary>
        protected void Migrate365PostFilterExtractIsLicense(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // {$_.IsLicensed -eq "$True"} // no filter
            // {$_.IsLicensed -ne "True"} // no filter

            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName };  newVariables.Add(newVal);
            }

            string oldVarValue = oldVar.Val;
            if(string.IsNullOrWhiteSpace(oldVarValue) || MigratorHelpers.IsPsNullValue(oldVarValue))
            {
                newVal.Val = oldVar.Val;
                return;
            }

            // The comparison is exact and case-sensitive. These two strings leave the target
            // untouched, which is null if it was just created. Any other IsLicensed filter is
            // migrated normally through the map's Expression entry.
            if (oldVarValue.Equals("{$_.IsLicensed -eq \"$True\"}") || oldVarValue.Equals("{$_.IsLicensed -ne \"True\"}"))
            {
                return;
            }

            if (ConditionObjectHolder.IsCondition(oldVarValue))
            {
                ConditionObjectMigrator plainFilterMigrator = new ConditionObjectMigrator(MsolGraphPropertyForFiltersMap);
                newVal.Val = plainFilterMigrator.Migrate(ConditionObjectHolder.FromXml(oldVarValue)).ToXml();
            }
            else
            {
                FilterMigrator plainFilterMigrator = new FilterMigrator(MsolGraphPropertyForFiltersMap);
                newVal.Val = plainFilterMigrator.Migrate(oldVarValue);
            }
        }
        
        /// <summary>
        /// Writes no variable. A value the helper reads as PowerShell false raises
        /// NotMigratedParamException with an empty message. Any other value returns quietly, and
        /// the caller's exception handling decides what a non-migrated parameter means.
        /// </summary>
        protected void MigrateConditionalWarning(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            if (MigratorHelpers.IsPsFalseValue(oldVar.Val))
            {
                throw new NotMigratedParamException(string.Empty);
            }
        }

        /// <summary>
        /// Both caches are loaded on every call, and each loader throws if its file is absent. A
        /// missing cache therefore stops this variable from migrating before LicenseActionMigrator
        /// runs.
        /// </summary>
        protected void MigrateLicenseAction(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName }; newVariables.Add(newVal);
            }

            // Old license cache
            ConfigFileRootNode oldCache = GetLegacyLicenseCache(migrateContext);

            //New license cache
            LicenseCache newCache = GetModernLicenseCache(migrateContext);

            // migrate
            LicenseActionMigrator plainFilterMigrator = new LicenseActionMigrator(oldCache, newCache);
            // LicenseActionMigrator gets the raw old value, so it must handle null or empty values
            // itself.
            newVal.Val = plainFilterMigrator.Migrate(oldVar.Val);
        }
        
        /// <summary>
        /// Maps the flag to a literal. A value read as PowerShell false gives "$False", and
        /// anything else gives "($null)". For example, "$False" becomes "$False" and "$True"
        /// becomes "($null)".
        /// </summary>
        protected void MigrateChangeAlreadyAssigned(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName }; newVariables.Add(newVal);
            }

            if (MigratorHelpers.IsPsFalseValue(oldVar.Val))
            {
                newVal.Val = "$False";
                return;
            }

            newVal.Val = "($null)";         
        }
        /// <summary>
        /// The reverse test of MigrateChangeAlreadyAssigned. A value read as PowerShell true gives
        /// "$False", and anything else, including false or empty, gives "($null)".
        /// </summary>
        protected void MigrateUnlicensedUsersOnly(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName }; newVariables.Add(newVal);
            }

            if (MigratorHelpers.IsPsTrueValue(oldVar.Val))
            {
                newVal.Val = "$False";
                return;
            }

            newVal.Val = "($null)";
        }
        /// <summary>
        /// Migrates a select or sort property list through the select/sort map.
        /// additionalProperties and propertiesToRemove are passed on to PropertyMigrator, which
        /// applies them.
        /// </summary>
        protected void MigrateSelectAndSortProperties(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables, string additionalProperties = null, string propertiesToRemove = null)
        {
            ExtSetVal newVal = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            if (newVal == null)
            {
                newVal = new ExtSetVal() { Id = migrateVariableContext.NewName }; newVariables.Add(newVal);
            }

            string oldVarValue = oldVar.Val;
            // When the old list is empty or null, additionalProperties takes its place if given.
            // For example, passing AdditionalProperties here makes the new value exactly that
            // constant string.
            if (string.IsNullOrWhiteSpace(oldVarValue) || MigratorHelpers.IsPsNullValue(oldVarValue))
            {
                if (!string.IsNullOrWhiteSpace(additionalProperties))
                {
                    newVal.Val = additionalProperties;
                    return;
                }

                newVal.Val = oldVar.Val;
                return;
            }

            bool isSortMapping = false;
            // Exact, case-sensitive match. Only a target named FormSort is treated as a sort list,
            // and every other name is handled as a select list.
            if(migrateVariableContext.NewName == "FormSort")
            {
                isSortMapping = true;
            }

            PropertyMigrator plainFilterMigrator = new PropertyMigrator(MsolGraphPropertyForSelectAndSortMap);
            newVal.Val = plainFilterMigrator.Migrate(oldVarValue, additionalProperties, propertiesToRemove, isSortMapping);
        }

        /// <summary>
        /// The null-conditional chain makes a missing context, rule manager or database manager
        /// give a null path. A null path then fails the check and throws like a missing file.
        /// </summary>
        protected ConfigFileRootNode GetLegacyLicenseCache(MigrateContext migrateContext)
        {
            string file = migrateContext?.RuleManager?.DbManager?.GetLegacyO365LicenseCacheFile();

            if (!string.IsNullOrWhiteSpace(file) && System.IO.File.Exists(file))
            {
                // The whole file is read into memory and parsed as XML on each call, and nothing
                // is cached between calls.
                return ConfigFileRootNode.FromXml(
                        System.IO.File.ReadAllText(
                            file
                        )
                    );
            }

            // The failure is traced before throwing so the path shows in the log. A null path
            // prints as empty quotes.
            PolicyManagerWindowsService.GetLog().Trace("GetLegacyLicenseCache: Legacy cache file missing or not found. '{0}'", file);
            throw new Exception("Legacy cache file missing or not found. '" + file + "'");
        }

        /// <summary>
        /// Same flow as GetLegacyLicenseCache, but it reads the other cache path and parses it into
        /// the newer LicenseCache type.
        /// </summary>
        protected LicenseCache GetModernLicenseCache(MigrateContext migrateContext)
        {
            string file = migrateContext?.RuleManager?.DbManager?.GetM365LicenseCacheFile();

            if (!string.IsNullOrWhiteSpace(file) && System.IO.File.Exists(file))
            {
                return LicenseCache.FromXml(
                        System.IO.File.ReadAllText(
                            file
                        )
                    );
            }

            // As in the legacy loader, a plain Exception carries the path. Callers such as
            // MigrateLicenseAction do not catch it.
            PolicyManagerWindowsService.GetLog().Trace("GetModernLicenseCache: Modern cache file missing or not found. '{0}'", file);
            throw new Exception("Modern cache file missing or not found. '" + file + "'");
        }
    }
}
