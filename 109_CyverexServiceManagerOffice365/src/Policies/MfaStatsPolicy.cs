/*
 * Fills the virtual "va_" MFA and self-service password reset attributes on Graph user objects
 * from the tenant's authentication-methods userRegistrationDetails report. Pre hooks make sure the
 * key used for matching is selected. Post hooks then fetch report data and copy only the
 * attributes the caller asked for. Single gets read one report item by user id. Searches install a
 * per-page handler that either uses the whole tenant report, cached per enumeration session, or
 * queries the report for just the page's userPrincipalName values.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies
{
	internal sealed class MfaStatsPolicy : Policy.Contracts.Policy
	{
		private readonly IEdmEntityType userType;
		private readonly IRequestService requestService;
		private readonly ICacheService cacheService;
		/// <summary>
		/// Case-insensitive set of the virtual attribute names this policy serves; selecting any of
		/// them, or selecting all attributes, activates the policy for user requests.
		/// </summary>
		private readonly HashSet<string> mfaProps;

		public MfaStatsPolicy(ILog logger, ISchema schema, ICacheService cacheService, IRequestService requestService)
			: base(logger, PolicyType.PostProcess, BuiltinPolicyId.MfaStats)
		{
			// Resolved once from the schema; requests are handled only when their entity type is
			// this user type or derives from it.
			userType = schema.GetEntityType("microsoft.graph.user");
			this.requestService = requestService;
			this.cacheService = cacheService;
			mfaProps = new HashSet<string>(new[] { "va_isSsprRegistered", "va_isSsprEnabled", "va_isSsprCapable", "va_isMfaRegistered", "va_isMfaCapable", "va_isPasswordlessCapable", "va_registeredAuthMethods", "va_defaultMfaMethod" },
				StringComparer.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Runs before the search is sent, so the extra attribute is fetched along with the
		/// requested ones.
		/// </summary>
		public override async Task PreSearchAsync(SearchRequest request)
		{
			if (request.Attributes.IsAnySelected && await IsMfaStatsRequestAsync(request))
			{
				// Without a session, or with a filter, ProcessPageAsync takes the per-page path,
				// which queries the report by userPrincipalName; the whole-report path matches by
				// id and needs no extra attribute.
				if (request.GetSearchSessionId().IsEmpty() || request.QueryOptions.Filter != null)
				{
					request.Attributes.AddSelected("userPrincipalName");
				}
			}
		}

		public override async Task PostSearchAsync(SearchRequest request)
		{
			if (await IsMfaStatsRequestAsync(request))
			{
                // The handler is called for each page read during enumeration and enriches that
                // page in place; the enumerator argument is not used.
                request.SetPageReadHandler(delegate (IEnumerable<GraphObject> page, IGraphEnumerator enumerator)
                {
                    return ProcessPageAsync(page, request);
                });
            }
		}

        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (request.Attributes.IsAnySelected && await IsMfaStatsRequestAsync(request))
            {
                // GetMfaStatsAsync builds the report item path from the user's id, so id must be
                // returned even if the caller did not select it.
                request.Attributes.AddSelected("id");
            }
        }

        public override async Task PostGetAsync(GetObjectRequest request)
		{
			if (await IsMfaStatsRequestAsync(request))
			{
				var tenantId = request.Path.GetTenantId();
				await GetMfaStatsAsync(tenantId, request.GetResponse().Item, request);
			}
		}

		private bool IsAttrRequested(ReadRequest request, params string[] attrNames)
		{
			// Page reads that belong to an expand are excluded, so users reached through an
			// expanded navigation property are not enriched.
			if (request.Type == RequestType.PageRead && request.ParentRequest?.Type == RequestType.Expand)
			{
				return false;
			}

			return request.Attributes.IsAllOrSelectedAnyOf(attrNames);
		}
		private async Task ProcessPageAsync(IEnumerable<GraphObject> incomingPage, SearchRequest request)
		{
			// Users removed in a delta or carrying a non-null deletedDateTime (soft-deleted) are
			// skipped and receive no MFA values.
			var page = incomingPage.Where(c => !c.IsDeltaRemoved() && !c.IsNotNullValue("deletedDateTime")).ToArray();
			var queriedAttrs = GetQueriedAttrs(request.QueryOptions.Attributes);
			var tenantId = request.Path.GetTenantId();
			var sessionId = request.GetSearchSessionId();
			// Whole-report path: one read of the full report per session serves every page, and
			// each user is looked up by id in that dictionary.
			if (!sessionId.IsEmpty() && request.QueryOptions.Filter == null)
			{
				var entireReport = await GetEntireReportAsync(sessionId, tenantId);
				foreach (var user in page)
				{
					var id = user.GetId();
					if (id != null && entireReport.Users.TryGetValue(id, out var userRegDetails))
					{
						CopyUserDetails(userRegDetails, user, queriedAttrs);
					}
				}
				return;
			}
			// A user without userPrincipalName contributes null to this list; results come back
			// keyed by report item id and are matched against the user's id.
			var ids = page.Select(c => c.Get<string>("userPrincipalName", null));
			var report = await GetPageReportAsync(ids, tenantId);
			if (report != null)
			{
				foreach (var user in page)
				{
					var id = user.GetId();
					if (id != null && report.TryGetValue(id, out var userRegDetails))
					{
						CopyUserDetails(ConvertReportItem(userRegDetails), user, queriedAttrs);
					}
				}
			}
		}
		private async Task<UserRegReport> GetEntireReportAsync(string sessionId, string tenantId)
		{
			// One cache slot per tenant, so only the most recent session's report is kept; a
			// search from another session evicts and rebuilds it.
			var reportCacheKey = "mfa_" + tenantId;
			var cachedReport = cacheService.Get<UserRegReport>(reportCacheKey);
			if (cachedReport != null)
			{
				// The report cached belongs to the same enumerating session -> still valid
				if (cachedReport.SessionId == sessionId)
				{
					return cachedReport;
				}

				// A difference session -> invalidate cache to create a fresh copy
				cacheService.Remove(reportCacheKey);
			}

			var msGraphReadStarted = DateTime.UtcNow;
			logger.Info("Reading MFA report");
			var reportPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "reports/authenticationMethods/userRegistrationDetails");
			var report = new UserRegReport { SessionId = sessionId, Users = new Dictionary<string, UserRegDetails>() };
			// Reads the entire report for the tenant; items without an id are dropped, and for
			// duplicate ids TryAdd keeps the first entry.
			await (await requestService.SearchAsync(reportPath))
					.GetReader().ForEachAsync(reportItem =>
				{
					var userRegDetails = ConvertReportItem(reportItem);
					if (userRegDetails?.Id != null)
					{
						report.Users.TryAdd(userRegDetails?.Id, userRegDetails);
					}
					return true;
				});
			logger.Info($"MFA report read completed. Time: {DateTime.UtcNow - msGraphReadStarted} Count: {report.Users.Count}");
			// Sliding expiration: each cache Get within 30 minutes keeps the report alive for
			// further pages of the same session.
			cacheService.SetSlide<UserRegReport>(reportCacheKey, report, TimeSpan.FromMinutes(30));
			return report;
		}
		private async Task<IDictionary<string, GraphObject>> GetPageReportAsync(IEnumerable<string> upns, string tenantId)
		{
			var report = new Dictionary<string, GraphObject>();
			try
			{
				var reportPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "reports/authenticationMethods/userRegistrationDetails");
				// Queries the report filtered by userPrincipalName over the page's values, in
				// parallel batches.
				var users = await requestService.ParallelSearchAsync(reportPath, upns, 20, 5, "userPrincipalName");
				foreach (var user in users)
				{
					var id = user.GetId();
					if (id != null)
					{
						report.TryAdd(id, user);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and an empty dictionary is returned, so the page is passed
				// on without MFA values rather than failing the search.
				logger.Warn("Failed to get MFA report", ex);
			}

			return report;
		}
		private async Task GetMfaStatsAsync(string tenantId, GraphObject user, ReadRequest request)
		{
			// A null user yields a null id; CopyReportProps then returns without changes, as it
			// also does when TryGetAsync returns null.
			var id = user?.GetId();
			var reportPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "reports/authenticationMethods/userRegistrationDetails", id);
			var reportItem = await requestService.TryGetAsync(reportPath);
			CopyReportProps(reportItem, user, GetQueriedAttrs(request.QueryOptions.Attributes));

		}
		private async Task<bool> IsMfaStatsRequestAsync(ReadRequest request)
		{
			// All three conditions must hold: the policy is not disabled for this request, the
			// type is a user, and an MFA attribute is requested.
			return !request.IsPolicyDisabled(BuiltinPolicyId.MfaStats) &&
				   userType.IsEqualOrDerivedFrom(request.EntityType) && IsAttrRequested(request, mfaProps.ToArray());
		}
		/// <summary>
		/// Each flag is true when its attribute is explicitly selected or all attributes are
		/// selected; the copy methods set only flagged attributes.
		/// </summary>
		private QueriedAttrs GetQueriedAttrs(IQueryAttributes attrs)
		{
			return new QueriedAttrs
			{
				IsSsprRegistered = attrs.IsAllOrSelectedAnyOf("va_isSsprRegistered"),
				IsSsprEnabled = attrs.IsAllOrSelectedAnyOf("va_isSsprEnabled"),
				IsSsprCapable = attrs.IsAllOrSelectedAnyOf("va_isSsprCapable"),
				IsMfaRegistered = attrs.IsAllOrSelectedAnyOf("va_isMfaRegistered"),
				IsMfaCapable = attrs.IsAllOrSelectedAnyOf("va_isMfaCapable"),
				IsPasswordlessCapable = attrs.IsAllOrSelectedAnyOf("va_isPasswordlessCapable"),
				MethodsRegistered = attrs.IsAllOrSelectedAnyOf("va_registeredAuthMethods"),
				DefaultMfaMethod = attrs.IsAllOrSelectedAnyOf("va_defaultMfaMethod"),
			};
		}
		/// <summary>
		/// Used for single gets: copies values straight from the raw report item instead of going
		/// through UserRegDetails.
		/// </summary>
		private void CopyReportProps(GraphObject reportItem, GraphObject user, QueriedAttrs attrs)
		{
			void CopyProp(string target, string source)
			{
				// Captures reportItem; it is declared before the null check but is only called
				// after it.
				var value = reportItem.Get(source);
				user.Set(target, value);
			}
			if (reportItem == null || user == null)
			{
				return;
			}
			if (attrs.IsSsprRegistered)
			{
				CopyProp("va_isSsprRegistered", "isSsprRegistered");
			}
			if (attrs.IsSsprEnabled)
			{
				CopyProp("va_isSsprEnabled", "isSsprEnabled");
			}
			if (attrs.IsSsprCapable)
			{
				CopyProp("va_isSsprCapable", "isSsprCapable");
			}
			if (attrs.IsMfaRegistered)
			{
				CopyProp("va_isMfaRegistered", "isMfaRegistered");
			}
			if (attrs.IsMfaCapable)
			{
				CopyProp("va_isMfaCapable", "isMfaCapable");
			}
			if (attrs.IsPasswordlessCapable)
			{
				CopyProp("va_isPasswordlessCapable", "isPasswordlessCapable");
			}
			if (attrs.MethodsRegistered)
			{
				var methodsRegistered = reportItem.Get<IEnumerable<string>>("methodsRegistered", null);
				// The attribute is set only when the report lists at least one method; null names
				// returned by ConvertMethodName stay in the array here.
				if (methodsRegistered != null && methodsRegistered.Any())
				{
					user.Set("va_registeredAuthMethods", methodsRegistered.Select(ConvertMethodName).ToArray());
				}
			}
			if (attrs.DefaultMfaMethod)
			{
				// Always set when requested, so a missing default or "none" is written as null.
				user.Set("va_defaultMfaMethod", ConvertMethodName(reportItem.Get<string>("defaultMfaMethod", null)));
			}
		}
		/// <summary>
		/// Used on the search paths with details already converted; unlike CopyReportProps it sets
		/// MethodsRegistered even when that is null.
		/// </summary>
		private void CopyUserDetails(UserRegDetails userRegDetails, GraphObject user, QueriedAttrs attrs)
		{
			if (userRegDetails == null || user == null)
			{
				return;
			}
			if (attrs.IsSsprRegistered)
			{
				user.Set("va_isSsprRegistered", userRegDetails.IsSsprRegistered);
			}
			if (attrs.IsSsprEnabled)
			{
				user.Set("va_isSsprEnabled", userRegDetails.IsSsprEnabled);
			}
			if (attrs.IsSsprCapable)
			{
				user.Set("va_isSsprCapable", userRegDetails.IsSsprCapable);
			}
			if (attrs.IsMfaRegistered)
			{
				user.Set("va_isMfaRegistered", userRegDetails.IsMfaRegistered);
			}
			if (attrs.IsMfaCapable)
			{
				user.Set("va_isMfaCapable", userRegDetails.IsMfaCapable);
			}
			if (attrs.IsPasswordlessCapable)
			{
				user.Set("va_isPasswordlessCapable", userRegDetails.IsPasswordlessCapable);
			}
			if (attrs.MethodsRegistered)
			{
				user.Set("va_registeredAuthMethods", userRegDetails.MethodsRegistered);
			}
			if (attrs.DefaultMfaMethod)
			{
				user.Set("va_defaultMfaMethod", userRegDetails.DefaultMfaMethod);
			}
		}
		/// <summary>
		/// Booleans missing from the item default to false, and method names are converted to
		/// display labels once, at conversion time.
		/// </summary>
		private UserRegDetails ConvertReportItem(GraphObject reportItem)
		{
			if (reportItem == null)
			{
				return null;
			}
			var result = new UserRegDetails
			{
				Id = reportItem.GetId(),
				IsSsprCapable = reportItem.Get("isSsprCapable", false),
				IsMfaCapable = reportItem.Get("isMfaCapable", false),
				IsMfaRegistered = reportItem.Get("isMfaRegistered", false),
				IsPasswordlessCapable = reportItem.Get("isPasswordlessCapable", false),
				IsSsprEnabled = reportItem.Get("isSsprEnabled", false),
				IsSsprRegistered = reportItem.Get("isSsprRegistered", false),
				DefaultMfaMethod = ConvertMethodName(reportItem.Get<string>("defaultMfaMethod", null))
			};
			var methodsRegistered = reportItem.Get<IEnumerable<string>>("methodsRegistered", null);
			if (methodsRegistered != null && methodsRegistered.Any())
			{
				// Names that convert to null, such as "none", are removed; if nothing was listed
				// the property stays null.
				result.MethodsRegistered = methodsRegistered.Select(ConvertMethodName).Where(c => c != null).ToArray();
			}
			return result;
		}
		/// <summary>
		/// Maps report method names to display labels, e.g. "mobilePhone" gives "Mobile phone".
		/// Empty or "none" gives null, and any name not listed is passed through Pascalize.
		/// </summary>
		private string ConvertMethodName(string nativeName)
		{
			if (nativeName.IsEmpty() || nativeName.Is("none"))
			{
				return null;
			}
			if (nativeName.Is("email")) return "Email";
			if (nativeName.Is("mobilePhone")) return "Mobile phone";
			if (nativeName.Is("alternateMobilePhone")) return "Alternate mobile phone";
			if (nativeName.Is("officePhone")) return "Office phone";
			if (nativeName.Is("microsoftAuthenticatorPush")) return "Microsoft Authenticator app";
			if (nativeName.Is("softwareOneTimePasscode")) return "Software OATH token";
			if (nativeName.Is("hardwareOneTimePasscode")) return "Hardware OATH token";
			if (nativeName.Is("securityQuestion")) return "Security question";
			if (nativeName.Is("fido2SecurityKey")) return "FIDO2 security key";
			if (nativeName.Is("temporaryAccessPass")) return "Temporary Access Pass";
			if (nativeName.Is("windowsHelloForBusiness")) return "Windows Hello for Business";
			if (nativeName.Is("microsoftAuthenticatorPasswordless")) return "Microsoft Passwordless phone sign-in";
			if (nativeName.Is("unknownFutureValue")) return "Uknown";
			return nativeName.Pascalize();
		}

		/// <summary>
		/// Cache payload for the whole-report path; SessionId ties it to the enumeration session
		/// that built it, and Users is keyed by report item id.
		/// </summary>
		internal class UserRegReport
		{
			internal string SessionId { get; set; }
			internal IDictionary<string, UserRegDetails> Users { get; set; }
		}
		/// <summary>
		/// Typed copy of one report item, holding display labels rather than raw method names.
		/// </summary>
		internal class UserRegDetails
		{
			internal string Id { get; set; }
			internal bool IsMfaCapable { get; set; }
			internal bool IsMfaRegistered { get; set; }
			internal bool IsPasswordlessCapable { get; set; }
			internal bool IsSsprCapable { get; set; }
			internal bool IsSsprEnabled { get; set; }
			internal bool IsSsprRegistered { get; set; }
			internal string[] MethodsRegistered { get; set; }
			internal string DefaultMfaMethod { get; set; }
		}
		/// <summary>
		/// Per-request flags from GetQueriedAttrs saying which virtual attributes to write.
		/// </summary>
		internal class QueriedAttrs
		{
			internal bool IsMfaCapable { get; set; }
			internal bool IsMfaRegistered { get; set; }
			internal bool IsPasswordlessCapable { get; set; }
			internal bool IsSsprCapable { get; set; }
			internal bool IsSsprEnabled { get; set; }
			internal bool IsSsprRegistered { get; set; }
			internal bool MethodsRegistered { get; set; }
			internal bool DefaultMfaMethod { get; set; }
		}
	}
}
