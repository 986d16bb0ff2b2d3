/*
 * Shared helpers for the group code. They pick the id property per target system, strip ids for
 * search fields, build the service initiator, and read the restricted-rule id and the published
 * flag from an object's VaData list. AD objects are identified by ObjectGuid and all other systems
 * by ObjectId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Groups {
    internal static class RgUtils {
        internal static string GetObjectId(PSObject pSObject, VaSystemEnum targetSystem) {
            return ADInfoHeleper.GetPropValueAsString(pSObject, targetSystem == VaSystemEnum.AD ? "ObjectGuid" : "ObjectId");
        }

        /// <summary>
        /// Removes braces and hyphens, so "{12ab-34cd}" becomes "12ab34cd". A null id throws a
        /// NullReferenceException.
        /// </summary>
        internal static string PrepareIdForSearch(string id) {
            return id.Replace("{", "").Replace("}", "").Replace("-", "");
        }

        /// <summary>
        /// Serializes the initiator to a JSON object whose text field is the service resource
        /// string.
        /// </summary>
        internal static string GetServiceInititatorString() {
            return JsonConvert.SerializeObject(GetServiceInititator());
        }

        internal static WorkItemADRecipientInfo GetServiceInititator() {
            return new WorkItemADRecipientInfo { text = Resource.Cyverex_Service_CreateBy };
        }

        /// <summary>
        /// Returns false with Guid.Empty when the list is null, the attribute is absent or its blob
        /// is null, or the Guid constructor throws; in that last case a warning is logged first.
        /// When several entries share the name, the first one wins.
        /// </summary>
        internal static bool TryGetRestrictedRuleId(string objectId, List<VaData> vas, out Guid ruleId) {
            ruleId = Guid.Empty;
            if (vas == null) {
                return false;
            }

            VaData rgRuleId = vas.FirstOrDefault(a =>
                StringComparer.OrdinalIgnoreCase.Equals(a.AttrName, "csvaRestrictedGroupRuleId"));

            if (rgRuleId?.ValueBlob == null) {
                return false;
            }

            try {
                ruleId = new Guid(rgRuleId.ValueBlob);
                return true;
            } catch (Exception ex) {
                PolicyManagerWindowsService.GetLog()
                    .Warn($"{nameof(TryGetRestrictedRuleId)} Object: '{objectId}' error: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the first csvaPublishedGroup entry holds a positive integer. A
        /// null list, a missing entry, a null value, zero or a negative value all give false.
        /// </summary>
        internal static bool GetIsPublished(List<VaData> vas) {
            if (vas != null) {
                VaData rgRuleId =
                    vas.FirstOrDefault(a =>
                        StringComparer.OrdinalIgnoreCase.Equals(a.AttrName, "csvaPublishedGroup"));
                if (rgRuleId?.ValueInt == null) {
                    return false;
                }

                return rgRuleId.ValueInt.Value > 0;
            }

            return false;
        }

        /// <summary>
        /// For non-AD systems the given id passes through unchanged. For AD the memberId argument
        /// is ignored and the member's ObjectGuid is returned instead.
        /// </summary>
        internal static string RemapMemberId(VaSystemEnum targetSystem, string memberId, PSObject member) {
            if (targetSystem != VaSystemEnum.AD) {
                return memberId;
            }

            return ADInfoHeleper.GetPropValueAsString(member, "ObjectGuid");
        }
    }
}
