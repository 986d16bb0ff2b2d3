/*
 * Partial members of the PowerShell host that connect script callers to the database manager and
 * to in-memory analytics contexts. They read internal extension settings (Exchange API forest,
 * licensed domains) and turn service-adoption totals into one hashtable per service. They read and
 * replace per-name collection records and write per-user usage blobs, where each SaDemoSet* helper
 * either replaces a blob or merges into the "UserInfo" blob through SaDemoMergeUsage. For license
 * optimization, a filter hashtable becomes an SAQueryInfo query, and a loaded PsLoContext gets one
 * model per eligible user, with trial users topped up when the tenant is in trial mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using System.Security.AccessControl;
using System.Text;
using System.Timers;
using Cyverex.Api.Core;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Analytics;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.PolicyManager.Telemetry;
using Cyverex.PolicyManager.Common.Rules;
using Ionic.Zip;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.Licenses.Optimization;
using Cyverex.PolicyManager.Helpers;
using System.Net.Configuration;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    partial class CPSHost : PSHost
    {
		/// <summary>
		/// Returns the non-blank value of the "CyverexInternal_ExchangeAPIForest" entry in the
		/// "CyverexInternal" settings group, or null when there is no database manager, no
		/// settings, no entry or only whitespace, so callers must handle null.
		/// </summary>
		public string GetExchangeAPIForest()
		{
			if (_dbManager != null)
			{
				var settings = _dbManager.GetExtSettings("CyverexInternal");
				if (settings != null)
				{
					var exchangeApiForest = settings.Find(z => z.Id == "CyverexInternal_ExchangeAPIForest");
					if (exchangeApiForest != null && !string.IsNullOrWhiteSpace(exchangeApiForest.Val))
					{
						return exchangeApiForest.Val;
					}
				}
			}

			return null;
		}

		public HashSet<string> GetListOfLicensedDomains()
		{
			// The case-insensitive comparer removes duplicates that differ only in case, e.g.
			// "a.com, B.com,,A.COM" yields {"a.com", "B.com"}, since empty pieces are dropped and
			// each piece is trimmed.
			var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				if (_dbManager != null)
				{
					var settings = _dbManager.GetExtSettings("CyverexInternal");
					if (settings != null)
					{
						var m = settings.Find(z => z.Id == "CyverexInternal_LicensedDomains");
						if (m != null && !string.IsNullOrWhiteSpace(m.Val))
						{
							var domains = m.Val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
							foreach (var domain in domains)
							{
								if (!string.IsNullOrWhiteSpace(domain))
								{
									result.Add(domain.Trim());
								}
							}
						}
					}
				}
			}
#pragma warning disable CA1031 // Do not catch general exception types
			catch
			{
				// ignored
			}
#pragma warning restore CA1031 // Do not catch general exception types
			return result;
		}

		/// <summary>
		/// Builds six service rows plus an optional ProPlus row, all sharing one Total; each row's
		/// ConsumedUnits is Total minus that service's active count, e.g. Total 100 and ExchActive
		/// 60 give ConsumedUnits 40. Null counts count as 0, and a missing record yields an empty
		/// array rather than null.
		/// </summary>
		public Array GetSAInformation(int period, Guid[] guids)
		{
			var info = _dbManager.GetServiceAdoptionInformation(period, guids);
			if (info == null)
			{
				return new object[0];
			}

			var result = new List<Hashtable>();
			// Usage rows show UsageCollectedAt, falling back to the general CollectedAt when no
			// usage timestamp was stored.
			var updateAt =
				info.UsageCollectedAt == null ? info.CollectedAt : info.UsageCollectedAt;
			var total = info.Total == null ? 0 : info.Total.Value;
			var activeValue = info.ExchActive == null ? 0 : info.ExchActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sAExchangeOnlineDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			activeValue = info.SkypeActive == null ? 0 : info.SkypeActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sASkypeDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			activeValue = info.SpActive == null ? 0 : info.SpActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sASharepointDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			activeValue = info.OneDriveActive == null ? 0 : info.OneDriveActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sAOneDriveDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			activeValue = info.TeamsActive == null ? 0 : info.TeamsActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sATeamsDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			activeValue = info.YammerActive == null ? 0 : info.YammerActive.Value;
			result.Add(
				new Hashtable()
				{
					{"Label", GetSALabel(DbServiceAdoptionTables.sAYammerDb)},
					{"Total", total},
					{"ConsumedUnits", total - activeValue},
					{"Active", activeValue},
					{"Updated", updateAt}
				});

			// The ProPlus row uses the activation count and its own ActivationsCollectedAt
			// timestamp, and it is added only when Total is positive, so a zero total returns just
			// the six service rows.
			activeValue = info.Activated == null ? 0 : info.Activated.Value;
			if (total > 0)
			{
				result.Add(
					new Hashtable()
					{
						{"Label", "ProPlus activations"},
						{"Total", total},
						{"ConsumedUnits", total - activeValue},
						{"Active", activeValue},
						{
							"Updated", info.ActivationsCollectedAt == null ? info.CollectedAt : info.ActivationsCollectedAt
						}
					});
			}
			return result.ToArray();
		}

		/// <summary>
		/// Uses a fixed 30-day period with no GUID filter; it prefers the usage timestamp, then the
		/// activation timestamp, and unlike GetSAInformation it never falls back to CollectedAt, so
		/// the result is null when both are unset.
		/// </summary>
		public DateTime? GetSALastUpdate()
		{
			var info = _dbManager.GetServiceAdoptionInformation(30, null);
			return info?.UsageCollectedAt ?? info?.ActivationsCollectedAt;
		}

		/// <summary>
		/// Returns null when the name has no record; otherwise it copies the stored record into a
		/// hashtable whose Id sits under the GuardianIdAttribute key. SuccessCollectedAt is not
		/// part of the output.
		/// </summary>
		public Hashtable SaGetCollectionInfo(AnalyticsContext context, string name)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }

			CollectionInfo collection = null;
			context.CollectionInfo.TryGetValue(name, out collection);
			return collection == null ? null :
				new Hashtable()
				{
					{ GuardianIdAttribute, collection.Id },
					{ "Name", collection.Name },
					{ "Satus", collection.Status },
					{ "LastError", collection.LastError },
					{ "CollectedAt", collection.CollectedAt },
					{ "CollectedBy", collection.CollectedBy },
					{ "R1", collection.DataR1 },
					{ "I1", collection.DataI1 },
					{ "R2", collection.DataR2 },
					{ "I2", collection.DataI2 },
					{ "R3", collection.DataR3 },
					{ "I3", collection.DataI3 },
					{ "R4", collection.DataR4 },
					{ "I4", collection.DataI4 }
				};
		}

		/// <summary>
		/// Builds a new record only from the keys present in data and then replaces the stored
		/// entry wholesale, so a missing key leaves the CollectionInfo default rather than the
		/// previous value. Numeric and date keys go through Convert, which turns a present null
		/// into 0 or DateTime.MinValue and throws on text it cannot convert.
		/// </summary>
		public void SaUpdateCollectionInfo(AnalyticsContext context, Hashtable data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (data != null)
			{
				var collection = new CollectionInfo();
				if (data.ContainsKey("R1"))
				{
					collection.DataR1 = Convert.ToDouble(data["R1"]);
				}
				if (data.ContainsKey("I1"))
				{
					collection.DataI1 = Convert.ToInt64(data["I1"]);
				}
				if (data.ContainsKey("R2"))
				{
					collection.DataR2 = Convert.ToDouble(data["R2"]);
				}
				if (data.ContainsKey("I2"))
				{
					collection.DataI2 = Convert.ToInt64(data["I2"]);
				}
				if (data.ContainsKey("R3"))
				{
					collection.DataR3 = Convert.ToDouble(data["R3"]);
				}
				if (data.ContainsKey("I3"))
				{
					collection.DataI3 = Convert.ToInt64(data["I3"]);
				}
				if (data.ContainsKey("R4"))
				{
					collection.DataR4 = Convert.ToDouble(data["R4"]);
				}
				if (data.ContainsKey("I4"))
				{
					collection.DataI4 = Convert.ToInt64(data["I4"]);
				}
				if (data.ContainsKey("Name") && data["Name"] != null)
				{
					collection.Name = data["Name"].ToString();
				}
				if (data.ContainsKey("Status"))
				{
					collection.Status = Convert.ToInt64(data["Status"]);
				}
				if (data.ContainsKey("LastError") && data["LastError"] != null)
				{
					collection.LastError = data["LastError"].ToString();
				}
				if (data.ContainsKey("CollectedAt"))
				{
					collection.CollectedAt = Convert.ToDateTime(data["CollectedAt"]);
				}
				if (data.ContainsKey("SuccessCollectedAt") && data["SuccessCollectedAt"] != null)
				{
					collection.SuccessCollectedAt = Convert.ToDateTime(data["SuccessCollectedAt"]);
				}
				if (data.ContainsKey("CollectedBy") && data["CollectedBy"] != null)
				{
					collection.CollectedBy = data["CollectedBy"].ToString();
				}

				// When the incoming data has no SuccessCollectedAt, the one from the existing
				// record under the same name is carried over, so a plain status update keeps the
				// last recorded success time.
				if (!collection.SuccessCollectedAt.HasValue && (context.CollectionInfo.TryGetValue(collection.Name, out var exCollection) && exCollection != null) &&
					(exCollection.SuccessCollectedAt.HasValue))
				{
					collection.SuccessCollectedAt = exCollection.SuccessCollectedAt;
				}
				// The record is keyed by its Name, so a data table without "Name" stores the
				// record under the default Name of a fresh CollectionInfo.
				context.CollectionInfo[collection.Name] = collection;
			}
		}

		/// <summary>
		/// Removal is handed to the context's RemoveUsage with the same name; nothing else is
		/// cleared here.
		/// </summary>
		public void SaRemoveCollection(AnalyticsContext context, string name)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			context.RemoveUsage(name);
		}

		/// <summary>
		/// Replaces the whole blob stored under key with the deserialized JSON, with no merge with
		/// earlier fields.
		/// </summary>
		public void SaDemoSetUsage(AnalyticsContext context, SaAdObjectInfo user, string key, string data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (key == null) { throw new ArgumentNullException(nameof(key)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			var value = JsonBlobSerializer.Deserialize<JsonBlobStore>(data);
			user.Data[key] = value;
		}

		/// <summary>
		/// Merges a deserialized blob into the user's blob under key and edits the existing blob in
		/// place. With replace, incoming fields overwrite; without it, only missing fields are
		/// added. E.g. existing {26:"a"} and incoming {26:"b", 40:x} give {26:"b", 40:x} with
		/// replace and {26:"a", 40:x} without.
		/// </summary>
		public void SaDemoMergeUsage(AnalyticsContext context, SaAdObjectInfo user, string key, string data, bool replace)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (key == null) { throw new ArgumentNullException(nameof(key)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			var value = JsonBlobSerializer.Deserialize<JsonBlobStore>(data);
			// With no existing blob, the new one is stored as is, whatever its own Id.
			user.Data.TryGetValue(key, out var exValue);
			if (exValue == null)
			{
				user.Data[key] = value;
			}
			else
			{
				if (replace)
				{
					foreach (var kv in value.Data)
					{
						exValue.Data[kv.Key] = kv.Value;
					}
				}
				else
				{
					foreach (var kv in value.Data)
					{
						if (!exValue.Data.ContainsKey(kv.Key))
						{
							exValue.Data[kv.Key] = kv.Value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the raw string into field "26" of the "UserInfo" blob through a replacing merge,
		/// so every other UserInfo field stays untouched.
		/// </summary>
		public void SaDemoSetLastLogonTimestamp(AnalyticsContext context, SaAdObjectInfo user, string data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			var blob = new JsonBlobStore() { Id = "UserInfo" };
			blob.Data["26"] = data;
			SaDemoMergeUsage(context, user, blob.Id, JsonBlobSerializer.Serialize(blob), true);
		}

		public void SaDemoSetSignInActivity(AnalyticsContext context, SaAdObjectInfo user, string data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			// Text that is not valid JSON is logged and the method returns with no change to the
			// user.
			JToken obj = null;
			try
			{
				obj = JToken.Parse(data);
			}
#pragma warning disable CA1031 // Do not catch general exception types
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, nameof(CPSHost.SaDemoSetSignInActivity));
			}
#pragma warning restore CA1031 // Do not catch general exception types
			if (obj == null)
            {
				return;
            }

			// Only the properties present in the JSON are written, and the merge keeps other
			// fields, so input carrying only lastSignInDateTime updates "40" and "42" and leaves
			// "41" as it was. Field "42" is always set to 1.
			var blob = new JsonBlobStore() { Id = "UserInfo" };
			var o = obj["lastSignInDateTime"];
			if (o != null)
			{
				blob.Data["40"] = o.Value<DateTime?>();
			}
			o = obj["lastNonInteractiveSignInDateTime"];
			if (o != null)
			{
				blob.Data["41"] = o.Value<DateTime?>();
			}
			blob.Data["42"] = 1;

			SaDemoMergeUsage(context, user, blob.Id, JsonBlobSerializer.Serialize(blob), true);
		}
		public void SaDemoSetLicenses(AnalyticsContext context, SaAdObjectInfo user, string data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			var licenses = new List<AssignedLicense>();
			// Input may be a JSON array or a single object starting with "{", which becomes a
			// one-element array; entries without skuId are skipped. The SKU and its disabled plans
			// both go through the context's ResolveIdBySkuId.
			var arr = JsonBlobSerializer.Deserialize<JsonBlob[]>(data);

			if (arr == null && data.StartsWith("{"))
            {
				// try as JsonBlob
				arr = new[] { JsonBlobSerializer.Deserialize<JsonBlob>(data) }.Where(a => a != null).ToArray();
            }

			if (arr != null)
			{
				foreach (var license in arr)
				{
					var skuId = license.GetString("skuId");
					if (skuId != null)
					{
						var disabledPlans = license.GetArray<string>("disabledPlans")?.Select(context.ResolveIdBySkuId).ToArray();
						licenses.Add(new AssignedLicense() { Id = context.ResolveIdBySkuId(skuId), DisabledPlans = disabledPlans });
					}
				}
			}

			var userInfo = user.GetUserInfo();
			// Nothing is written when no license was parsed, so an empty array keeps earlier
			// license data. Otherwise "39" gets the serialized licenses and "27" their resolved
			// ids, both in input order.
			if (userInfo != null && licenses.Count > 0)
			{
				userInfo.Data["39"] = licenses.Select(a => a.ToSerializedValue()).ToArray();
				userInfo.Data["27"] = licenses.Select(a => a.Id).ToArray();
			}
		}

		public void SaDemoSetServicePlans(AnalyticsContext context, SaAdObjectInfo user, string data)
		{
			if (context == null) { throw new ArgumentNullException(nameof(context)); }
			if (user == null) { throw new ArgumentNullException(nameof(user)); }
			if (data == null) { throw new ArgumentNullException(nameof(data)); }

			var plans = new List<string>();
			// Parsed like SaDemoSetLicenses, but each plan is stored as a serialized resolved plan
			// id plus its assigned time, which may be null.
			var arr = JsonBlobSerializer.Deserialize<JsonBlob[]>(data);

			if (arr == null && data.StartsWith("{"))
            {
				// try as JsonBlob
				arr = new[] { JsonBlobSerializer.Deserialize<JsonBlob>(data) }.Where(a => a != null).ToArray();
			}

			if (arr != null)
			{
				foreach (var plan in arr)
				{
					var servicePlanId = plan.GetString("servicePlanId");
					var assignedTime = plan.GetNullDateTime("assignedDateTime");
					if (servicePlanId != null)
					{
						plans.Add(AssignedPlan.GetSerializedValue(context.ResolveIdBySkuId(servicePlanId), assignedTime));
					}
				}
			}

			var userInfo = user.GetUserInfo();
			// Unlike the license data, field "1" is written even when no plan was parsed, so an
			// empty array clears the stored plans.
			if (userInfo != null)
			{
				userInfo.Data["1"] = plans.ToArray();
			}
		}

		/// <summary>
		/// When the CheckLicenseIntCommand delegate is set and the license optimization rule
		/// exists, it is first run against the AD and Office 365 extensions, and its violation
		/// result is not used. The hashtable filters then become one SAQueryInfo, which always asks
		/// for model users only.
		/// </summary>
		public List<LoObjectInfo> GetLicenseOptimizationUsersTable(Hashtable hash)
		{
			if (CheckLicenseIntCommand != null)
			{
				var modems = GetModules();
				var rule = _dbManager.GetRulesObj().Find(r => r.RuleId == SharedGuids.LicenseOptimizationRuleId) as PSQueryPolicyRule;
				if (rule != null)
				{
					var hasViolation = false;
					var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
					{
						"PM.Ext.AD",
						"Office365Ext"
					};

					var data = _dbManager.GetExtDisabledStatus();
					CheckLicenseIntCommand(data, modems, rule, names, out hasViolation, true);
				}
			}

			var extensionAttributesMap = new Dictionary<string, string>();
			// Only extensionAttribute1 through extensionAttribute15 with non-blank values become
			// filters. Each value must be a string or null, since the cast throws for other types.
			for (var i = 1; i <= 15; i++)
			{
				var k = string.Format("extensionAttribute{0}", i);
				if (hash.ContainsKey(k))
				{
					var v = (string)hash[k] ?? string.Empty;
					if (!string.IsNullOrWhiteSpace(v))
					{
						extensionAttributesMap.Add(k, v);
					}
				}
			}
			var search = (string)hash["CyverexQuickSearch"] ?? string.Empty;

			// The numeric filters accept either a string or an int. Any other type leaves 0, and a
			// string goes through Int32.Parse, so non-numeric or empty text throws
			// FormatException.
			var maxResults = 0;
			if (hash["CyverexWebMaxResults"] is string)
			{
				maxResults = Int32.Parse((string)hash["CyverexWebMaxResults"] ?? string.Empty);
			}
			else if (hash["CyverexWebMaxResults"] is Int32)
			{
				maxResults = ((int)hash["CyverexWebMaxResults"]);
			}

			var period = 0;
			if (hash["MinAccAge"] is string)
			{
				period = Int32.Parse((string)hash["MinAccAge"] ?? string.Empty);
			}
			else if (hash["MinAccAge"] is Int32)
			{
				period = ((int)hash["MinAccAge"]);
			}

			var userState = 0;
			if (hash["UserState"] is string)
			{
				userState = Int32.Parse((string)hash["UserState"] ?? string.Empty);
			}
			else if (hash["UserState"] is Int32)
			{
				userState = ((int)hash["UserState"]);
			}

			var userStatus = 0;
			if (hash["UserStatus"] is string)
			{
				userStatus = Int32.Parse((string)hash["UserStatus"] ?? string.Empty);
			}
			else if (hash["UserStatus"] is Int32)
			{
				userStatus = ((int)hash["UserStatus"]);
			}

			var sourceLicenses = (string)hash["SourceLicenses"] ?? string.Empty;

			// -1 means "no difficulty filter" and becomes null, whether it was given or not.
			int? difficulty = -1;
			if (hash["Difficulty"] is string)
			{
				difficulty = Int32.Parse((string)hash["Difficulty"] ?? string.Empty);
			}
			else if (hash["Difficulty"] is Int32)
			{
				difficulty = ((int)hash["Difficulty"]);
			}
			if (difficulty == -1) { difficulty = null; }

			double? scoreMin = null;
			double? scoreMax = null;
			// The score range applies only when both bounds are present and non-null; the values
			// are unboxed as double, so boxed ints throw InvalidCastException.
			if (hash.ContainsKey("ScoreMin") && hash.ContainsKey("ScoreMax"))
			{
				if ((hash["ScoreMin"] != null) && (hash["ScoreMax"] != null))
				{
					scoreMin = (double)hash["ScoreMin"];
					scoreMax = (double)hash["ScoreMax"];
				}
			}

			var parentOU = (string)hash["ParentOU"] ?? string.Empty;

			var managerUpn = (string)hash["ManagerUpn"] ?? string.Empty;

			var department = (string)hash["Department"] ?? string.Empty;

			var office = (string)hash["Office"] ?? string.Empty;

			// FilterByGuid may be one Guid or a collection of Guids and GUID strings; strings that
			// do not parse are skipped, and an empty result sends null instead of an empty array.
			var filterByGuids = new List<Guid>();
			if (hash.ContainsKey("FilterByGuid"))
			{
				var val = hash["FilterByGuid"];
				if (val is Guid guid)
				{
					filterByGuids.Add(guid);
				}
				else if (val is System.Collections.IEnumerable list)
				{
					foreach (var item in list)
					{
						if (item is Guid)
						{
							filterByGuids.Add((Guid)item);
						}
						else if (item is string text && Guid.TryParse(item.ToString(), out var guidText))
						{
							filterByGuids.Add(guidText);
						}
					}
				}
			}

			var adminUnit = (string)hash["AdminUnit"] ?? string.Empty;
			var optimizationModel = (string)hash["OptimizationModel"] ?? string.Empty;

			// When present, "trial" must hold a boxed bool, because the cast throws for anything
			// else, null included.
			var trial = hash.ContainsKey("trial") && (bool)hash["trial"];

			return _dbManager.GetLicenseOptimizationUsersTable(new SAQueryInfo()
			{
				Search = search,
				MaxResults = maxResults,
				Period = period,
				ManagerUpn = managerUpn,
				UserState = userState,
				UserStatus = userStatus,
				Department = department,
				Office = office,
				ExtensionAttributesMap = extensionAttributesMap,
				FilterByGuids = filterByGuids.Count > 0 ? filterByGuids.ToArray() : null,
				Difficulty = difficulty,
				ScoreMin = scoreMin,
				ScoreMax = scoreMax,
				ParentOU = parentOU,
				SourceLicenses = sourceLicenses,
				AdminUnit = adminUnit,
				OptimizationModel = optimizationModel,
				ExistsInModelOnly = true,
				TrialMode = trial,
            }, false);
		}

		/// <summary>
		/// Loads the stored context and then attaches the current license quota rule definitions as
		/// its AdminUnits, replacing whatever the loader set.
		/// </summary>
		public PsLoContext LoGetContext(string modelId)
		{
			var result = _dbManager.LoGetContext(modelId);
			result.AdminUnits = GetAllLicenseQuotaRulesDefinitions();

			return result;
		}

		/// <summary>
		/// Case-insensitive set of plan ids, replaced as a whole on each SetTenantLicensePlansIds
		/// call. Each element must be a string or null; blank entries are skipped, and another type
		/// throws InvalidCastException during the foreach cast.
		/// </summary>
		private HashSet<string> tenantLicensePlansIds { get;  set; }
		public void SetTenantLicensePlansIds(object[] listLicense)
		{
			tenantLicensePlansIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string lic in listLicense)
			{
				if (!string.IsNullOrWhiteSpace(lic))
				{
					tenantLicensePlansIds.Add(lic);
				}
			}
		}

		public void LoSaveContext(PsLoContext context)
		{
			_dbManager.LoSaveContext(context);
		}
		/// <summary>
		/// Builds a license optimization model for each object in the context and stores it on the
		/// object. Objects lacking any source license, or that are not a user mailbox, get a null
		/// model instead.
		/// </summary>
		public void LoCalcModel(PsLoContext context, OptimizationParameters optParams, DateTime calcDate, Hashtable extLicensPrices)
		{
			PolicyManagerWindowsService.GetLog().Trace("LoCalcModel>>");
			// A missing "PM.Ext.AD" entry in the disabled-status map counts as "AD collector
			// enabled".
			if (!_dbManager.GetExtDisabledStatus().TryGetValue("PM.Ext.AD", out var IsADCollectorDisabled))
			{
				IsADCollectorDisabled = false;
			}
			var contextLO = new OptimizationContext(optParams, LicenseCache, calcDate, extLicensPrices, context, IsADCollectorDisabled);

			// The admin-unit lookup is a delegate, so the database is queried per user only when
			// ModelBuilder asks for it.
			Func<Guid, IEnumerable<Guid>> getUserAdminUnits = userGuid => _dbManager.SaGetUserAdminUnits(userGuid);

			var actualTrialUsersCount = 0;
			var models = new List<LoModel>();
			foreach (var o in context.Objects.Values)
			{
				var user = new LicensedObject(o.Data) { ObjectGuid = o.ObjectGuid };

				if (!user.HasSourceLicenses(optParams.SourceLicenses))
				{
					// Setting a null model clears any result from an earlier calculation, so
					// skipped users carry no stale model.
					o.SetModel(null);
					PolicyManagerWindowsService.GetLog().Trace("{0} Skip user. User doesn't have any of source licenses. User: '{1}'", nameof(LoCalcModel), o.DisplayName ?? o.ObjectGuid.ToString());
					continue;
				}

				if (!user.IsUserMailbox())
				{
					o.SetModel(null);
					PolicyManagerWindowsService.GetLog().Trace("{0} Skip user. User is not 'UserMailbox'. User: '{1}'", nameof(LoCalcModel), o.DisplayName ?? o.ObjectGuid.ToString());
					continue;
				}

				var model = ModelBuilder.Build(contextLO, user, getUserAdminUnits);
				o.SetModel(model);
				models.Add(model);
				// Counts the models that ModelBuilder already marked as trial users, for the trial
				// top-up below.
				actualTrialUsersCount += model.TrialModeUser == 0 ? 0 : 1;
			}
			// When the trial check reports trial mode and fewer than 5 trial users exist,
			// SelectTrialUsers is asked for the shortfall, e.g. 2 existing trial users mean 3
			// more. A missing IsO365InTrialMode delegate counts as no trial.
			if ((IsO365InTrialMode?.Invoke() ?? false) && actualTrialUsersCount < 5)
			{
				SelectTrialUsers(models, 5 - actualTrialUsersCount);
			}
			PolicyManagerWindowsService.GetLog().Trace("LoCalcModel<< ");
		}
	}
}
