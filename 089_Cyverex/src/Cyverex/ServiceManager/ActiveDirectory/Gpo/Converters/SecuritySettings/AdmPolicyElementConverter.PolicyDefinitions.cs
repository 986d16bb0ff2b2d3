/*
 * Builds a shared lookup from "namespace:policyName" keys to policy-definition objects by reading
 * non-public members of a GPO extension object through reflection and dynamic calls, then resolves
 * a policy by the same key. InitializePolicyDefinitionDict fills the dictionary by walking the
 * machine and user category trees; GetTemplatePolicyElement only reads it afterward. A lock on the
 * dictionary plus the pdDictInitialized flag keeps the fill from running twice.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Ensure.That;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class AdmPolicyElementConverter : GpoSettingConverterBase
    {

        # region Refelection
        internal static void InitializePolicyDefinitionDict(Object GPOExtension)
        {
            // Adds every policy in one category, then recurses depth-first into each subcategory
            // so nested policies are indexed too.
            void UpdatePolicyDict(Object category)
            {
                dynamic policies = ReflectionUtils.InvokeInternal(category, "GetPolicyList") as IEnumerable;
                dynamic subCats = ReflectionUtils.InvokeInternal(category, "GetSubCategoryList") as IEnumerable;

                foreach (dynamic policy in policies)
                {
                    dynamic policyName = policy.GetPolicyName();
                    dynamic policyNamespace = policy.GetNamespace();
                    // An equal key from a later category overwrites the earlier entry, so the last
                    // one visited wins.
                    policyDefinitionsDict[$"{policyNamespace}:{policyName}"] = policy;
                }

                foreach (Object child in subCats)
                {
                    UpdatePolicyDict(child);
                }
            }

            // Will be locking down as initialisation must be complete to avoid race conditions.
            lock (policyDefinitionsDict)
            {
                // Rechecked inside the lock so a caller that waited on another thread's fill
                // returns without rebuilding.
                if (pdDictInitialized)
                    return;
                dynamic location = ReflectionUtils.GetField(GPOExtension, "GlobalPdLocation", isPublic: false);
                dynamic admxPolicyTree = ReflectionUtils.GetField(location, "admxPolicyTree", isPublic: false);
                // With no tree the flag stays false, so a later call tries the whole fill again.
                if (admxPolicyTree != null)
                {
                    IEnumerable machineCategories = ReflectionUtils.InvokeInternal(admxPolicyTree.Machine, "GetCategoryList") as IEnumerable;
                    IEnumerable userCategories = ReflectionUtils.InvokeInternal(admxPolicyTree.User, "GetCategoryList") as IEnumerable;

                    // Processing Machine Categories
                    foreach (Object category in machineCategories)
                    {
                        UpdatePolicyDict(category);
                    }

                    // Processing User Categories
                    foreach (Object category in userCategories)
                    {
                        UpdatePolicyDict(category);
                    }

                    pdDictInitialized = true;
                }
            }
        }

        /// <summary>
        /// Builds the same key as the fill, so a policy with namespace "A" and name "B" is looked
        /// up as "A:B"; returns null when no definition matches.
        /// </summary>
        private Object GetTemplatePolicyElement(Object input)
        {
            Object polName = ReflectionUtils.Invoke(input, "GetPolicyName");
            Object polNamespace = ReflectionUtils.Invoke(input, "GetNamespace");
            Object gpmcPolicy;
            // TemplatePolicyId properly matches namespace:policyName.
            if (!policyDefinitionsDict
                .TryGetValue(
                    $"{polNamespace}:{polName}",
                    out gpmcPolicy))
                return null;
            return gpmcPolicy;
        }
        # endregion
    }
}
