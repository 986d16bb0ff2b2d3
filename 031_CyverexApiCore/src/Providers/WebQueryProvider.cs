/*
 * Serves web query rules to the admin API as webQuery objects. Each lookup takes all rules from
 * the cache service through the communication manager, keeps the PSQueryPolicyRule entries whose
 * IsWebQuery is true, and keys them by RuleId. Rules that match are converted with a context built
 * from every extension and the request options. Each converted rule then gets its web actions
 * attached, followed by run history and a template name. The run history provider is looked up
 * from the service provider on every call and may be missing.
 */
namespace Cyverex.Api.Core.Providers
{
	using Cyverex.Api.Core.Contracts;
	using Cyverex.Api.Core.Contracts.Converters;
	using Cyverex.Api.Core.Contracts.Misc;
	using Cyverex.Api.Core.Contracts.Providers;
	using Cyverex.Api.Core.Contracts.Security;
	using Cyverex.Api.OData.Admin.Contracts.Model;
	using Cyverex.PolicyManager.Common;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Cyverex.Api.Core.Converters;

	using Cyverex.Api.Core.Extensions;
	internal sealed class WebQueryProvider
		: IWebQueryProvider, IAdminObjectProvider<webQuery>
	{
		#region Fields
		private readonly ICommunicationManager communicationManager;
		private readonly IAdminObjectConverter<PSQueryPolicyRule, webQuery> webQueryConverter;

		private readonly IWebActionProvider webActionProvider;
		private readonly ICacheService cacheService;
		private readonly IServiceProvider serviceProvider;
		#endregion

		#region ctr
		public WebQueryProvider(
			ICommunicationManager communicationManager,
			IAdminObjectConverter<PSQueryPolicyRule, webQuery> webQueryConverter,
			IWebActionProvider webActionProvider,
			ICacheService cacheService,
			IServiceProvider serviceProvider)
		{
			this.communicationManager = communicationManager;
			this.webQueryConverter = webQueryConverter;
			this.webActionProvider = webActionProvider;
			this.cacheService = cacheService;
			this.serviceProvider = serviceProvider;
		}
		#endregion

		List<PmExtension> _modules = null;
		protected List<PmExtension> EnsureGetModule(AuthenticationInfo authInfo)
		{
			if (_modules != null)
			{
				return _modules;
			}

			this._modules = this.communicationManager.GetModules(authInfo);
			return _modules;
		}

		#region IWebQueryProvider methods
		public IQueryable<webQuery> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
		{
			// GetService yields null when no IRunHistoryProvider is registered, and so does the
			// as-cast on a mismatched type. PostProcessRule accepts null and skips run history in
			// that case.
			var runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, this.communicationManager), requestOptions);
			// ToDictionary throws ArgumentException if two web query rules share a RuleId. The
			// dictionary keeps every web query rule, even in filtered lookups, so template names
			// can resolve against any of them.
			var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().Where(d => d.IsWebQuery()).ToDictionary(d => d.RuleId, d => d);
			// The Select chain is deferred. Conversion, the web action lookup and post-processing
			// run only when the caller enumerates the result, and they run again on each
			// enumeration.
			return allRules.Values
				.Select(d => this.webQueryConverter.ConvertToGraphObject(d, converterContext))
					.Select(d => BuildNavigationProperties(authInfo, d, requestOptions))
						.Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules))
					.AsQueryable();
		}

		public webQuery GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
		{
			var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().Where(d => d.IsWebQuery()).ToDictionary(d => d.RuleId, d => d);
			var converterContext = BasicConverterContext.Get(this.cacheService.GetAllExtensions(authInfo, this.communicationManager), requestOptions);

			// The id must parse as a Guid. Guid.Parse throws FormatException for other text and
			// ArgumentNullException for null, before any lookup happens.
			var guidId = Guid.Parse(id);
			// A missing key and a key mapped to a null rule both give a null result.
			if (!allRules.TryGetValue(guidId, out var foundRule) || foundRule == null)
				return null;

			var webQuery = this.webQueryConverter.ConvertToGraphObject(foundRule, converterContext);

			webQuery = BuildNavigationProperties(authInfo, webQuery, requestOptions);

			var runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			// The return value is ignored because PostProcessRule changes and returns the same
			// instance.
			PostProcessRule(authInfo, webQuery, runHistoryProvider, allRules);
			return webQuery;
		}

		public IQueryable<webQuery> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
		{
			var runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, this.communicationManager), requestOptions);
			// The name is matched ordinally and without regard to case, so this can return more
			// than one rule. Template names are looked up against every web query rule.
			var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager)
				.OfType<PSQueryPolicyRule>()
				.Where(d => d.IsWebQuery())
					.ToDictionary(d => d.RuleId, d => d);
			return allRules.Values
				.Where(wq => StringComparer.OrdinalIgnoreCase.Equals(wq.Name, name))
				.Select(d => this.webQueryConverter.ConvertToGraphObject(d, converterContext))
					.Select(d => BuildNavigationProperties(authInfo, d, requestOptions))
						.Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules))
					.AsQueryable();
		}

		public IQueryable<webQuery> GetByAdminUnit(AuthenticationInfo authInfo, adminUnit adminUnit, IAdditionalRequestQueryOptions requestOptions)
		{
			var runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			// The converter context gets null request options here, while
			// BuildNavigationProperties below still receives the caller's requestOptions.
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, this.communicationManager),null);
			var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager)
				.OfType<PSQueryPolicyRule>()
				.Where(d => d.IsWebQuery())
					.ToDictionary(d => d.RuleId, d => d);
			return allRules.Values
				.Where(d => StringComparer.OrdinalIgnoreCase.Equals(d.AdminUnitId?.ToString(), adminUnit.Id))
					.Select(d => this.webQueryConverter.ConvertToGraphObject(d, converterContext))
						.Select(d => BuildNavigationProperties(authInfo, d, requestOptions))
							.Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules))
						.AsQueryable();
		}

		public webQuery Add(AuthenticationInfo authInfo, webQuery rule)
		{
			throw new NotImplementedException();
		}

		public bool Delete(AuthenticationInfo authInfo, string id)
		{
			throw new NotImplementedException();
		}
		#endregion

		#region Misc
		private webQuery BuildNavigationProperties(AuthenticationInfo authInfo, webQuery webQuery, IAdditionalRequestQueryOptions requestOptions)
		{
			// Replaces any WebActions already set on the object, with one provider call per web
			// query.
			webQuery.WebActions = this.webActionProvider.GetByWebQueryId(authInfo, webQuery.Id, requestOptions);
			return webQuery;
		}

		/// <summary>
		/// Adds run history, templates and such...
		/// </summary>
		private static webQuery PostProcessRule(AuthenticationInfo authInfo, webQuery webQuery, IRunHistoryProvider runHistoryProvider, Dictionary<Guid, PSQueryPolicyRule> allRules)
		{
			// Adds run history only when a provider was resolved.
			runHistoryProvider?.AddRuleExecutionInfo(authInfo, webQuery);
			// Gets the whole rule dictionary so the template can be looked up among all web query
			// rules, not only those being returned.
			AdminToODataConvertUtils.AddTemplateName(webQuery, allRules);
			return webQuery;
		}
		#endregion
	}
}
