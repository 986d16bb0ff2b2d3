/*
 * Extension methods that read objects returned by PowerShell as PSObject, all through
 * ADInfoHeleper property readers. Two methods build ScheduledOperationMemberData records and
 * differ only in how type is read: one uses objectClass, the other uses GetGraphObjectType with
 * CGraphType. The rest derive a display name and test the sync and dynamic-membership flags. Each
 * method throws ArgumentNullException for a null object.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Groups {
	internal static class PsObjectExtensions {
		/// <summary>
		/// text falls back from displayName to name when displayName is blank. The caller supplies
		/// id.
		/// </summary>
		internal static ScheduledOperationMemberData ToScheduledOperationADMemberData(this PSObject psObject, string id) {
			if (psObject == null)
				throw new ArgumentNullException(nameof(psObject));

			string displayName = ADInfoHeleper.GetPropValueAsString(psObject, "displayName");
			if (string.IsNullOrWhiteSpace(displayName)) {
				displayName = ADInfoHeleper.GetPropValueAsString(psObject, "name");
			}

			return new ScheduledOperationMemberData {
				id = id,
				text = displayName,
				type = ADInfoHeleper.GetPropValueAsString(psObject, "objectClass"),
				mail = ADInfoHeleper.GetPropValueAsString(psObject, "mail"),
				upn = ADInfoHeleper.GetPropValueAsString(psObject, "userPrincipalName")
			};
		}

		internal static ScheduledOperationMemberData ToScheduledOperationO365MemberData(this PSObject psObject, string id) {
			if (psObject == null)
				throw new ArgumentNullException(nameof(psObject));

			string displayName = ADInfoHeleper.GetPropValueAsString(psObject, "displayName");
			if (string.IsNullOrWhiteSpace(displayName)) {
				displayName = ADInfoHeleper.GetPropValueAsString(psObject, "name");
			}

			return new ScheduledOperationMemberData {
				id = id,
				text = displayName,
				type = ADInfoHeleper.GetGraphObjectType(psObject, "CGraphType"),
				mail = ADInfoHeleper.GetPropValueAsString(psObject, "mail"),
				upn = ADInfoHeleper.GetPropValueAsString(psObject, "userPrincipalName")
			};
		}

		/// <summary>
		/// Tries displayName, then name, then samAccountName, then a name derived from
		/// distinguishedName, stopping at the first non-blank value. A failure in the name helper
		/// is swallowed, so the last value read is returned unchanged.
		/// </summary>
		internal static string Name(this PSObject psObject) {
			if (psObject == null)
				throw new ArgumentNullException(nameof(psObject));

			string name = ADInfoHeleper.GetPropValueAsString(psObject, "displayName");
			if (string.IsNullOrWhiteSpace(name)) {
				name = ADInfoHeleper.GetPropValueAsString(psObject, "name");
			}
			if (string.IsNullOrWhiteSpace(name)) {
				name = ADInfoHeleper.GetPropValueAsString(psObject, "samAccountName");
			}
			if (string.IsNullOrWhiteSpace(name)) {
				string dn = ADInfoHeleper.GetPropValueAsString(psObject, "distinguishedName");
				if (!string.IsNullOrWhiteSpace(dn)) {
					try { name = DNPathHelpers.GetNameForDnS(dn); } catch {
						// ignored
					}
				}
			}

			return name;
		}

		internal static bool IsSyncedObject(this PSObject psObject) {
			if (psObject == null)
				throw new ArgumentNullException(nameof(psObject));

			// The object counts as synced only when onPremisesSyncEnabled reads as true.
			return ADInfoHeleper.GetBoolPropValue(psObject, "onPremisesSyncEnabled") == true;
		}

		internal static bool IsDynamicMembershipGroup(this PSObject psObject) {
			if (psObject == null)
				throw new ArgumentNullException(nameof(psObject));

			var groupTypes = ADInfoHeleper.GetStringArrayPropValue(psObject, "groupTypes");
			// A null groupTypes gives false. The DynamicMembership match ignores case, so
			// "dynamicmembership" also counts.
			return groupTypes != null && groupTypes.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, "DynamicMembership"));
		}
	}
}
