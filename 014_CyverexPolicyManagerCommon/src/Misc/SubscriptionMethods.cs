/*
 * Maps extension ids to subscription feature names by adding or removing the "Administrator-"
 * prefix, and checks whether a feature list grants an extension.
 */
using System;
using System.Collections.Generic;
namespace Cyverex.PolicyManager.Common.Misc
{
public static class SubscriptionMethods
    {
        public static string GetFeatureName(string extId)
        {
            return $"Administrator-{extId}";
        }

        public static string GetExtensionId(string featureId)
        {
            if (featureId != null && featureId.StartsWith("Administrator-"))
            {
                return featureId.Substring("Administrator-".Length);
            }
        
            // Null ids and ids without the prefix are returned unchanged.
            return featureId;
        }

        public static bool HasFeatureExt(List<string> features, string extId)
        {
            if (features == null || features.Count == 0 || string.IsNullOrWhiteSpace(extId))
            {
                return false;
            }
        
            // Counts as granted whenever the list is non-empty, without a lookup.
            if (extId == "PM.Ext.Utils")
            {
                return true;
            }
        
            // "X-DG" is checked as "Administrator-X". Replace removes every "-DG" in the id, not
            // only the trailing one.
            if (extId.EndsWith("-DG"))
            {
                extId = extId.Replace("-DG", "");
            }
        
            string featureName = GetFeatureName(extId);
            return features.Contains(featureName);
        }
    }
}
