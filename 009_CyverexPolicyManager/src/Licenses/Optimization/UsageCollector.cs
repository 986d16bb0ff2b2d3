/*
 * Works out, for one licensed user, how much they use each service option the optimization context
 * asks about, and files each option under a tier with a status. CalculateServiceOptions asks the
 * context which options to check, and CalculateUsage sends each one to a handler from the
 * getUsageFunc table by option Id. Each handler reads one named JSON blob from the user's Data and
 * turns a value from it into a tier. Options with no handler get a level-0 default tier. When a
 * blob is absent, the result is MissingUsage only if the context has no collection date for that
 * blob at all; otherwise the option counts as Skipped or SkippedMissing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Tiers;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
	static class UsageCollector
	{
		// https://docs.microsoft.com/en-us/azure/active-directory/users-groups-roles/licensing-service-plan-reference
		// List of plans in Azure: https://www.microsoft.com/en-us/licensing/product-licensing/microsoft-365-enterprise?cid=spdwcom:licensing:al_msftsaas
		// List of plans of government tenant: https://docs.microsoft.com/en-us/office365/servicedescriptions/office-365-platform-service-description/office-365-us-government/us-gcc-high-and-dod

		static readonly string[] E5SecurityFeatures = new[] {
			"MIP_S_CLP2",
			"PREMIUM_ENCRYPTION",
			"PAM_ENTERPRISE",
			"INFORMATION_BARRIERS",
			"ADALLOM_S_O365",
			"THREAT_INTELLIGENCE",
			"EQUIVIO_ANALYTICS",
			"LOCKBOX_ENTERPRISE",
			"M365_ADVANCED_AUDITING",
		};

		static readonly string[] E3SecurityFeatures = new[] {
			"RMS_S_ENTERPRISE",
			"MIP_S_CLP1",
		};

		static readonly string[] EMSE5SecurityFeatures = new[] {
			"RMS_S_PREMIUM2",
			"WINDEFATP",
			"SAFEDOCS",
			"ADALLOM_S_STANDALONE",
			"ATA",
		};

		static readonly string[] G5SecurityFeaturesGov = new[] {
			"ATP_ENTERPRISE_GOV",
			"THREAT_INTELLIGENCE_GOV",
			"LOCKBOX_ENTERPRISE_GOV",
			"EQUIVIO_ANALYTICS_GOV",
			"EXCHANGE_ANALYTICS_GOV", // metioned in table but not in the complete list of gov features.
		};

		static readonly string[] StreamServicesFeatures = new[] {
			"STREAM_O365_E1",
			"STREAM_O365_E1_GOV",
			"STREAM_O365_E3",
			"STREAM_O365_E3_GOV",
			"STREAM_O365_E5",
			"STREAM_O365_E5_GOV",
		};

		/// <summary>
		/// Sets up the class's shared state: sorts the plan lists and fills the handler table, so
		/// both are ready before any handler runs.
		/// </summary>
		static UsageCollector()
		{
			// GetAnyOfPlanAssignmentUsage looks plan Ids up in these arrays with
			// Array.BinarySearch and OrdinalIgnoreCase, so they must be sorted with that same
			// comparer first; unsorted, the search can miss Ids that are in the array.
			Array.Sort(E3SecurityFeatures, StringComparer.OrdinalIgnoreCase);
			Array.Sort(E5SecurityFeatures, StringComparer.OrdinalIgnoreCase);
			Array.Sort(EMSE5SecurityFeatures, StringComparer.OrdinalIgnoreCase);
			Array.Sort(G5SecurityFeaturesGov, StringComparer.OrdinalIgnoreCase);
			// Ids are matched case-insensitively. Several Ids share one handler, and the lambdas
			// fix which blob and property a shared reader looks at (for example "MbxUsg"/"used"
			// for UsrMBxSize) or which plan list it searches.
			getUsageFunc = new Dictionary<string, Func<ServiceOptionToCalculate, LicensedObject, OptimizationContext, ServiceOptionUsage>>(StringComparer.OrdinalIgnoreCase) {
				{ "UsrMBxSize", (so, lo, ctx) => GetLongUsage(so, lo, ctx, "MbxUsg", "used") },
				{ "EXOArchivingEXO", (so, lo, ctx) => GetLongUsage(so, lo, ctx, "MbxArchInfo", "archSize") },
				{ "StorageSize", (so, lo, ctx) => GetLongUsage(so, lo, ctx, "OneDriveUsg", "used") },

				{ "AudioConferencing", GetAudioConferencingUsage },
				{ "PhoneSystem", GetPhoneUsage },
				{ "DesktopApps", GetProplusDesktopUsage },
				{ "BIPlanAssignment", GetPlanAssignmentUsage },
				{ "E3SecurityServicesAssignment", (so, lo, ctx) => GetAnyOfPlanAssignmentUsage(so, lo, ctx, E3SecurityFeatures) },
				{ "E5SecurityServicesAssignment", (so, lo, ctx) => GetAnyOfPlanAssignmentUsage(so, lo, ctx, E5SecurityFeatures) },
				{ "EMSE5ServicesAssignment", (so, lo, ctx) => GetAnyOfPlanAssignmentUsage(so, lo, ctx, EMSE5SecurityFeatures) },
				{ "OutlookDesktopApp", GetOutlookDesktopUsage },
				{ "UMEnabled", (so, lo, ctx) => GetBoolUsage(so, lo, ctx, "MbxInfo", "umEnabled") },
				{ "IntunePlanAssignment", GetPlanAssignmentUsage },
				{ "Win10PlanAssignment", GetBoolTier },
				{ "MfaPlanAssignment", GetPlanAssignmentUsage },
				{ "AADP1PlanAssignment", GetPlanAssignmentUsage },
				{ "AADP2PlanAssignment", GetPlanAssignmentUsage },
				{ "G5SecurityServicesAssignmentGov", (so, lo, ctx) => GetAnyOfPlanAssignmentUsage(so, lo, ctx, G5SecurityFeaturesGov) },
				{ "POPIMAP", GetBoolTier },
				{ "OneDriveSync", GetOneDriveSyncUsage },
				{ "UploadVideo", GetBoolTier },
				{ "CreateLiveEvents", GetBoolTier },
				{ "InsightsPlanAssignment", GetBoolTier },
				{ "Win10NonLoc", GetBoolTier },
			};
		}

		/// <summary>
		/// Returns one usage per service option from context.GetServiceOptionsToCalculate, in the
		/// order the context gives them; if it gives none, the list is empty.
		/// </summary>
		internal static List<ServiceOptionUsage> CalculateServiceOptions(OptimizationContext context, LicensedObject user)
		{
			List<ServiceOptionUsage> res = new List<ServiceOptionUsage>();
			foreach (var so in context.GetServiceOptionsToCalculate(user))
			{
				var usage = CalculateUsage(context, so, user);
				res.Add(usage);
			}
			return res;
		}

		/// <summary>
		/// Any Id not in getUsageFunc is never measured: it gets the default tier for its syntax
		/// and a skipped status, so it still shows up in the results.
		/// </summary>
		private static ServiceOptionUsage CalculateUsage(OptimizationContext context, ServiceOptionToCalculate so, LicensedObject user)
		{
			if (getUsageFunc.TryGetValue(so.ServiceOption.Id, out var func))
			{
				return func(so, user, context);
			}

			// This throws NotSupportedException for any syntax other than bool, long or string.
			var defTier = GetDefaultTier(so.ServiceOption.Syntax);
			// SkippedMissing marks an option that was just assigned to the user; Skipped marks one
			// they already had.
			var status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;

			return new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
				CurrentTier = defTier,
				Status = status,
			};
		}

		/// <summary>
		/// All three defaults are level 0 with an empty value (false for bool, null for long and
		/// string).
		/// </summary>
		private static Tier GetDefaultTier(ServiceOptionSyntax syntax)
		{
			return syntax switch
			{
				ServiceOptionSyntax.@bool => DefaultBool(false),
				ServiceOptionSyntax.@long => DefaultLong(null),
				ServiceOptionSyntax.@string => DefaultString(null),
				_ => throw new NotSupportedException(),
			};
		}

		/// <summary>
		/// Reads a numeric property from the named blob and finds the tier it falls in. A value
		/// above every threshold, or a missing property, gives a skipped status and keeps the raw
		/// value at level 0.
		/// </summary>
		private static ServiceOptionUsage GetLongUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context, string usageBlob, string property)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			long? used = null;
			// If the key is missing, TryGetValue leaves ceoUsg null, and the check below relies on
			// that.
			if (user.Data.TryGetValue(usageBlob, out JsonBlobStore ceoUsg))
			{
				used = ceoUsg.GetNullLong(property);
			}
			if (ceoUsg == null)
			{
				// The blob is missing for this user, but a collection date means the data was
				// gathered; in that case execution goes on with used null and ends as Skipped, not
				// MissingUsage.
				var lastCollected = context.GetLastCollectionDate(usageBlob);
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultLong(null);
					return item;
				}
			}

			// A usage of exactly 0 is matched against the tiers like any other value, so an empty
			// mailbox or drive is placed in the lowest tier rather than reported as Skipped.
			Tier currentTier = FindLongTier(used, so.ServiceOption.Tiers);
			if (currentTier == null)
			{
				item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				// The measured value (possibly null) is kept on the level-0 fallback tier, so the
				// result still shows the actual usage.
				currentTier = DefaultLong(used);
			}
			else
			{
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Same flow as GetLongUsage but for a bool property. A missing or null property gives used
		/// null, which skips the tier lookup and leads to a skipped status.
		/// </summary>
		private static ServiceOptionUsage GetBoolUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context, string usageBlob, string property)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? used = null;
			if (user.Data.TryGetValue(usageBlob, out JsonBlobStore ceoUsg))
            {
				used = ceoUsg.GetNullBool(property);
			}
			if (ceoUsg == null)
			{
				var lastCollected = context.GetLastCollectionDate(usageBlob);
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			// FindBoolTier returns null when no tier has a matching BoolValue, so a true usage
			// against tiers that only hold false is also skipped.
			Tier currentTier = used == null ? null : FindBoolTier(used.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
            {
                item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
            else
            {
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Places the user by their assigned plans. The result is the tier of the first assigned
		/// plan, in array order, whose Id matches some tier's StringValue case-insensitively. The
		/// outer loop over tiers does not change which plan matches, because the inner search
		/// checks every tier each time.
		/// </summary>
		private static ServiceOptionUsage GetPlanAssignmentUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			user.Data.TryGetValue("UserInfo", out JsonBlobStore ui);
			if (ui == null)
			{
				var lastCollected = context.GetLastCollectionDate("UserInfo");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			// currentTier stays null if UserInfo is absent but was collected, if the plan array is
			// null, or if no plan matches. All of these fall through to a skipped status.
			Tier currentTier = null;
			if (ui != null)
			{
				var available = ui.GetAssignedPlanArray("1");
				if (available != null)
				{
					foreach (var tier in so.ServiceOption.Tiers)
					{
						foreach (var plan in available)
						{
							currentTier = FindStringTier(plan.Id, so.ServiceOption.Tiers);
							if (currentTier != null)
								break;
						}
						if (currentTier != null)
							break;
					}
				}
			}

			item.Status = currentTier == null ? (so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped) : ServiceOptionUsageStatus.Included;

			// The fallback is a bool tier even though a match returns a string tier.
			item.CurrentTier = currentTier ?? DefaultBool(false);

			return item;
		}

		/// <summary>
		/// Included at the option's first tier (lowest key) if any assigned plan Id appears in
		/// ServicePlans, case-insensitively. Null ServicePlans, no matching plan, or null or empty
		/// Tiers all lead to a skipped status.
		/// </summary>
		private static ServiceOptionUsage GetBoolTier(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			user.Data.TryGetValue("UserInfo", out JsonBlobStore ui);
			if (ui == null)
			{
				var lastCollected = context.GetLastCollectionDate("UserInfo");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			Tier currentTier = null;
			if (ui != null && so.ServiceOption.ServicePlans != null)
			{
				var available = ui.GetAssignedPlanArray("1");
				if (available != null)
				{
					foreach (var plan in available)
                    {
						if (so.ServiceOption.ServicePlans.Contains(plan.Id, StringComparer.OrdinalIgnoreCase))
                        {
							// Unlike the other handlers, this takes the tier object stored on the
							// service option as it is, not a new copy, so item.CurrentTier and the
							// option share one instance.
							currentTier = so.ServiceOption.Tiers?.Select(a => a.Value).FirstOrDefault();
							break;
						}
					}
				}
			}

			item.Status = currentTier == null ? (so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped)  : ServiceOptionUsageStatus.Included;

			item.CurrentTier = currentTier ?? DefaultBool(false);

			return item;
		}

		/// <summary>
		/// Walks the tiers in ascending key order and returns the first one whose LongValue is
		/// strictly above value. For example, keys 1→50 and 2→100 with value 70: 70&lt;50 fails,
		/// 70&lt;100 passes, so tier 2's level is returned. A value of 100 or more returns null.
		/// </summary>
		private static Tier FindLongTier(long? value, SortedList<int, Tier> tiers)
        {
			if (value != null)
            {
				foreach (var tier in tiers)
				{
					// This is a lifted nullable comparison, so a tier with a null LongValue never
					// matches. Matching goes by key order, so thresholds must rise as keys rise,
					// or a lower key with a larger threshold will catch values first.
					if (value < tier.Value.LongValue)
					{
						// The returned tier holds the user's measured value, not the threshold,
						// along with the matched level.
						return new Tier
						{
							LongValue = value,
							Level = tier.Value.Level
						};
					}
				}
			}
            return null;
		}
		private static Tier DefaultLong(long? v)
		{
			return new Tier
			{
				Level = 0,
				LongValue = v,
			};
		}
		/// <summary>
		/// Returns a new tier with the level of the first tier, in key order, whose BoolValue
		/// equals value; returns null if none does.
		/// </summary>
		private static Tier FindBoolTier(bool value, SortedList<int, Tier> tiers)
		{
			foreach (var tier in tiers)
			{
				if (value == tier.Value.BoolValue)
				{
					return new Tier
					{
						BoolValue = value,
						Level = tier.Value.Level
					};
				}
			}
			return null;
		}
		private static Tier DefaultBool(bool v)
		{
			return new Tier
			{
				Level = 0,
				BoolValue = v,
			};
		}

		/// <summary>
		/// Returns a new tier with the level of the first tier, in key order, whose StringValue
		/// matches value case-insensitively, keeping value itself; returns null if none matches.
		/// </summary>
		private static Tier FindStringTier(string value, SortedList<int, Tier> tiers)
		{
			foreach (var tier in tiers)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(value, tier.Value.StringValue))
				{
					return new Tier
					{
						StringValue = value,
						Level = tier.Value.Level
					};
				}
			}
			return null;
		}
		private static Tier DefaultString(string v)
		{
			return new Tier
			{
				Level = 0,
				StringValue = v,
			};
		}

		/// <summary>
		/// Counts audio conferencing as used when any of four minute counters in "SkypeUsg" is
		/// above zero.
		/// </summary>
		private static ServiceOptionUsage GetAudioConferencingUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? used = null;
			user.Data.TryGetValue("SkypeUsg", out JsonBlobStore msUsage);
			if (msUsage == null)
			{
				var lastCollected = context.GetLastCollectionDate("SkypeUsg");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			if (msUsage != null)
			{
				var inMSMin = msUsage.GetNullLong("inMSMin");
				var inOutMS = msUsage.GetNullLong("inOutMS");
				var outMSMin = msUsage.GetNullLong("outMSMin");
				var inOut3rdParty = msUsage.GetNullLong("inOut3rdParty");
				// Lifted > is false for a null counter, so a counter that is missing counts as
				// zero. With the blob present, used is always true or false, never null. Example:
				// inMSMin null and outMSMin 12 gives true.
				used = (inMSMin > 0) || (inOutMS > 0) || (outMSMin > 0) || (inOut3rdParty > 0);
			}

			Tier currentTier = used == null ? null : FindBoolTier(used.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
            {
                item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
            else
            {
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Counts the phone option as used when the "PhoneUsg" blob has a "num" value that is not
		/// null, empty or whitespace.
		/// </summary>
		private static ServiceOptionUsage GetPhoneUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? used = null;
			user.Data.TryGetValue("PhoneUsg", out JsonBlobStore msUsage);
			if (msUsage == null)
			{
				var lastCollected = context.GetLastCollectionDate("PhoneUsg");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			if (msUsage != null)
			{
				var num = msUsage.GetString("num");
				used = !string.IsNullOrWhiteSpace(num);
			}

			Tier currentTier = used == null ? null : FindBoolTier(used.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
			{
				item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
			else
			{
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Counts desktop apps as used if any of six app properties in "AppUsg" shows use: a long
		/// above zero or, where no long is read, a true bool.
		/// </summary>
		private static ServiceOptionUsage GetProplusDesktopUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? userUsed = null;
			user.Data.TryGetValue("AppUsg", out JsonBlobStore offApp);
			if (offApp == null)
			{
				var lastCollected = context.GetLastCollectionDate("AppUsg");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			if (offApp != null)
			{
				// Starting from false means a present blob with no matching property counts as
				// unused and is still tiered, not skipped.
				userUsed = false;
				var wordWin = offApp.GetNullLong("wwrd");
				var wordWin1 = offApp.GetNullBool("wwrd");
				// A long read takes priority over the bool read: a long of 0 counts as unused,
				// whatever the bool read returns. The "? true : userUsed" form only ever raises
				// the flag, so once an app sets it, the later apps cannot clear it.
				userUsed = ((wordWin.HasValue && wordWin.Value > 0) || (!wordWin.HasValue && wordWin1.HasValue && wordWin1.Value)) ? true : userUsed;

				var excelWin = offApp.GetNullLong("wexcl");
				var excelWin1 = offApp.GetNullBool("wexcl");
				userUsed = ((excelWin.HasValue && excelWin.Value > 0) || (!excelWin.HasValue && excelWin1.HasValue && excelWin1.Value)) ? true : userUsed;

				var ppoint1 = offApp.GetNullLong("wpp");
				var ppoint11 = offApp.GetNullBool("wpp");
				userUsed = ((ppoint1.HasValue && ppoint1.Value > 0) || (!ppoint1.HasValue && ppoint11.HasValue && ppoint11.Value)) ? true : userUsed;

				var wordMac = offApp.GetNullLong("mcwrd");
				var wordMac1 = offApp.GetNullBool("mcwrd");
				userUsed = ((wordMac.HasValue && wordMac.Value > 0) || (!wordMac.HasValue && wordMac1.HasValue && wordMac1.Value)) ? true : userUsed;

				var excelMac = offApp.GetNullLong("mcexcl");
				var excelMac1 = offApp.GetNullBool("mcexcl");
				userUsed = ((excelMac.HasValue && excelMac.Value > 0) || (!excelMac.HasValue && excelMac1.HasValue && excelMac1.Value)) ? true : userUsed;

				var pointMac = offApp.GetNullLong("mcpp");
				var pointMac1 = offApp.GetNullBool("mcpp");
				userUsed = ((pointMac.HasValue && pointMac.Value > 0) || (!pointMac.HasValue && pointMac1.HasValue && pointMac1.Value)) ? true : userUsed;
			}

			Tier currentTier = userUsed == null ? null : FindBoolTier(userUsed.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
			{
				item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
			else
			{
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Included as soon as any assigned plan Id appears in servicePlans, which must be sorted
		/// for the binary search. Since the search does not depend on the tier, a match is found
		/// while looking at the first tier in key order or not at all, so an included result always
		/// carries that tier's level.
		/// </summary>
		private static ServiceOptionUsage GetAnyOfPlanAssignmentUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context, string[] servicePlans)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			user.Data.TryGetValue("UserInfo", out JsonBlobStore ui);
			if (ui == null)
			{
				var lastCollected = context.GetLastCollectionDate("UserInfo");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			Tier currentTier = null;
			if (ui != null)
			{
				var available = ui.GetAssignedPlanArray("1");
				if (available != null)
				{
					// With an empty Tiers the loop never runs, so even a matching plan ends as
					// skipped.
					foreach (var tier in so.ServiceOption.Tiers)
					{
						foreach (var plan in available)
						{
							if (Array.BinarySearch(servicePlans, plan.Id, StringComparer.OrdinalIgnoreCase) >= 0)
							{
								currentTier = new Tier
								{
									BoolValue = true,
									Level = tier.Value.Level
								};
								break;
							}
						}
						if (currentTier != null)
							break;
					}
				}
			}

			item.Status = currentTier == null ? so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped : ServiceOptionUsageStatus.Included;

			item.CurrentTier = currentTier ?? DefaultBool(false);

			return item;
		}

		/// <summary>
		/// Same long-then-bool test as GetProplusDesktopUsage, applied to the two Outlook
		/// properties in "AppUsg".
		/// </summary>
		private static ServiceOptionUsage GetOutlookDesktopUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? userUsed = null;
			user.Data.TryGetValue("AppUsg", out JsonBlobStore msUsage);
			if (msUsage == null)
			{
				var lastCollected = context.GetLastCollectionDate("AppUsg");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			if (msUsage != null)
			{
				userUsed = false;

				var outlookWin = msUsage.GetNullLong("woutlk");
				var outlookWin1 = msUsage.GetNullBool("woutlk");
				userUsed = ((outlookWin.HasValue && outlookWin.Value > 0) || (!outlookWin.HasValue && outlookWin1.HasValue && outlookWin1.Value)) ? true : userUsed;

				var outlookMac = msUsage.GetNullLong("mcoutlk");
				var outlookMac1 = msUsage.GetNullBool("mcoutlk");
				userUsed = ((outlookMac.HasValue && outlookMac.Value > 0) || (!outlookMac.HasValue && outlookMac1.HasValue && outlookMac1.Value)) ? true : userUsed;
			}

			Tier currentTier = userUsed == null ? null : FindBoolTier(userUsed.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
			{
				item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
			else
			{
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Counts OneDrive sync as used when "synCnt" in "ODAUDUsg" is above zero. A missing count
		/// counts as unused once the blob is present.
		/// </summary>
		private static ServiceOptionUsage GetOneDriveSyncUsage(ServiceOptionToCalculate so, LicensedObject user, OptimizationContext context)
		{
			ServiceOptionUsage item = new ServiceOptionUsage
			{
				Id = so.ServiceOption.Id,
				Syntax = so.ServiceOption.Syntax,
				Severety = so.Severity,
				Multiplier = so.Multiplier,
			};

			bool? userUsed = null;
			user.Data.TryGetValue("ODAUDUsg", out JsonBlobStore msUsage);
			if (msUsage == null)
			{
				var lastCollected = context.GetLastCollectionDate("ODAUDUsg");
				if (lastCollected == null)
				{
					item.Status = ServiceOptionUsageStatus.MissingUsage;
					item.CurrentTier = DefaultBool(false);
					return item;
				}
			}

			if (msUsage != null)
			{
                userUsed = false;
                var syncCounts = msUsage.GetNullLong("synCnt");
				userUsed = (syncCounts.HasValue && syncCounts.Value > 0) ? true : userUsed;
			}

			Tier currentTier = userUsed == null ? null : FindBoolTier(userUsed.Value, so.ServiceOption.Tiers);
			if (currentTier == null)
			{
				item.Status = so.NewlyAssigned ? ServiceOptionUsageStatus.SkippedMissing : ServiceOptionUsageStatus.Skipped;
				currentTier = DefaultBool(false);
			}
			else
			{
				item.Status = ServiceOptionUsageStatus.Included;
			}
			item.CurrentTier = currentTier;

			return item;
		}

		/// <summary>
		/// Handler table keyed by service option Id; it is filled only in the static constructor.
		/// </summary>
		private static readonly Dictionary<string, Func<ServiceOptionToCalculate, LicensedObject, OptimizationContext, ServiceOptionUsage>> getUsageFunc;
	}
}
