/*
 * Writes virtual attribute values for lists of directory objects through DbManager. Each method
 * checks its arguments and looks up the attribute definition by name, ignoring case, among all
 * virtual attributes. It throws if no definition matches. It then builds a single VaData entry
 * from the definition's id and type and calls UpdateVirtualAttributes once per distinguished name,
 * with the same target system and tag. A failed object does not stop the loop, but any failure
 * makes the result false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;


namespace Cyverex.PolicyManager.Groups {
	/// <summary>
	/// Provides helpers that set virtual attribute values on target objects
	/// </summary>
	internal static class PimHelpers {
		/// <summary>
		/// attrValue is stored as a string. attrValue and tag are not null-checked here. Unlike the
		/// two methods below, this one returns no list of updated objects.
		/// </summary>
		internal static bool SetVaValueInformation(DbManager dbManager, IEnumerable<string> targetObjects,
			VaSystemEnum targetSystem, string attrName, string attrValue, string tag) {

			if (dbManager == null) {
				throw new ArgumentNullException(nameof(dbManager));
			}
			if (targetObjects == null) {
				throw new ArgumentNullException(nameof(targetObjects));
			}

			if (attrName == null) {
				throw new ArgumentNullException(nameof(attrName));
			}

			VirtualAttribute? targetAttribute = dbManager.GetVirtualAttributes().FirstOrDefault(a =>
				StringComparer.OrdinalIgnoreCase.Equals(attrName, a.Name));

			if (targetAttribute == null) {
				throw new Exception($"Virtual attribute not found. {attrName}");
			}

			List<VaData> vaData = new()
			{
				new VaData
				{
					AttrId = targetAttribute.AttributeId,
					Type = targetAttribute.Type,
					ValueStr = attrValue
				}
			};

			bool success = true;
			foreach (string dn in targetObjects) {
				// The non-short-circuiting &= calls UpdateVirtualAttributes for every object, even
				// after an earlier failure.
				success &= dbManager.UpdateVirtualAttributes(dn, vaData, targetSystem, tag);
			}

			return success;
		}

		/// <summary>
		/// Stores the rule Guid, as its 16-byte array form, in csvaRestrictedGroupRuleId. updated
		/// collects the names written successfully, so callers can act on partial success. For
		/// example, three objects with one failure return false and two entries.
		/// </summary>
		internal static bool SetRestrictedRuleId(DbManager dbManager, IEnumerable<string> targetObjects,
			VaSystemEnum targetSystem, Guid ruleId, string tag, out List<string> updated) {
			if (dbManager == null) {
				throw new ArgumentNullException(nameof(dbManager));
			}
			if (targetObjects == null) {
				throw new ArgumentNullException(nameof(targetObjects));
			}

			updated = new List<string>();

			VirtualAttribute? targetAttribute = dbManager.GetVirtualAttributes().FirstOrDefault(a =>
				StringComparer.OrdinalIgnoreCase.Equals("csvaRestrictedGroupRuleId", a.Name));
			if (targetAttribute == null) {
				throw new Exception("Virtual attribute not found. csvaRestrictedGroupRuleId");
			}

			List<VaData> vaData = new()
			{
				new VaData
				{
					AttrId = targetAttribute.AttributeId,
					Type = targetAttribute.Type,
					ValueBlob = ruleId.ToByteArray()
				}
			};

			bool success = true;
			foreach (string dn in targetObjects) {
				if (dbManager.UpdateVirtualAttributes(dn, vaData, targetSystem, tag))
					updated.Add(dn);
				else
					success = false;
			}

			return success;
		}

		/// <summary>
		/// Stores the published flag as the integer 1 or 0 in csvaPublishedGroup. It follows the
		/// same success and updated-list rules as SetRestrictedRuleId.
		/// </summary>
		internal static bool SetPublishedGroupId(DbManager dbManager, IEnumerable<string> targetObjects,
			VaSystemEnum targetSystem, bool publishedGroup, string tag, out List<string> updated) {
			if (dbManager == null) {
				throw new ArgumentNullException(nameof(dbManager));
			}
			if (targetObjects == null) {
				throw new ArgumentNullException(nameof(targetObjects));
			}

			updated = new List<string>();

			VirtualAttribute? targetAttribute = dbManager.GetVirtualAttributes().FirstOrDefault(a =>
				StringComparer.OrdinalIgnoreCase.Equals("csvaPublishedGroup", a.Name));
			if (targetAttribute == null) {
				throw new Exception("Virtual attribute not found. csvaPublishedGroup");
			}

			List<VaData> vaData = new()
			{
				new VaData
				{
					AttrId = targetAttribute.AttributeId,
					Type = targetAttribute.Type,
					ValueInt = publishedGroup ? 1 : 0
				}
			};

			bool success = true;
			foreach (string dn in targetObjects) {
				if (dbManager.UpdateVirtualAttributes(dn, vaData, targetSystem, tag))
					updated.Add(dn);
				else
					success = false;
			}

			return success;
		}
	}
}
