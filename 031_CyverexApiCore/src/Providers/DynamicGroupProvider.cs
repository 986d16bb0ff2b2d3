/*
 * Reads, creates, deletes and runs dynamic groups. Reads start either from every group in the
 * per-caller cache or from one group fetched from the communication manager. They keep only
 * PSGroupPolicyRule entries that pass IsDynamicGroup and convert each one to the OData
 * dynamicGroup, using a context built from the cached extensions and the request options. Each
 * result then gets run-execution info from a run history provider resolved from the service
 * provider. Adds, deletes and runs go straight to the communication manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Providers
{
	internal sealed class DynamicGroupProvider : IDynamicGroupProvider
	{
		private readonly ICommunicationManager communicationManager;
		private readonly IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup> dynamicGroupConverter;
		private readonly ICacheService cacheService;
		/// <summary>
		/// Used only to resolve IRunHistoryProvider on each read. If the service is not registered,
		/// the `as` cast gives null and post-processing is skipped.
		/// </summary>
		private readonly IServiceProvider serviceProvider;

		public DynamicGroupProvider(ICommunicationManager communicationManager, IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup> dynamicGroupConverter, ICacheService cacheService, IServiceProvider serviceProvider)
		{
			this.communicationManager = communicationManager;
			this.dynamicGroupConverter = dynamicGroupConverter;
			this.cacheService = cacheService;
			this.serviceProvider = serviceProvider;
		}
		public IQueryable<dynamicGroup> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
		{
			var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
			// The pipeline is deferred, so conversion and post-processing run when the caller
			// enumerates the queryable, and again on every further enumeration.
			return GetAllGroups(authInfo).OfType<PSGroupPolicyRule>().Where(AdminToODataConvertUtils.IsDynamicGroup).Select(d => { return dynamicGroupConverter.ConvertToGraphObject(d, converterContext); })
				.Select(d => { return PostProcessRule(authInfo, d, runHistoryProvider); }).AsQueryable();
		}

		public dynamicGroup GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
		{
			// Guid.Parse throws on a null or malformed id instead of returning null.
			var guid = Guid.Parse(id);
			// Returns null both when no group has this id and when the group is not dynamic.
			if (!(communicationManager.GetGroup(authInfo, guid) is PSGroupPolicyRule psDynamicRule && AdminToODataConvertUtils.IsDynamicGroup(psDynamicRule)))
			{
				return null;
			}
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

			var graphObject = dynamicGroupConverter.ConvertToGraphObject(psDynamicRule, converterContext);
			var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			graphObject = PostProcessRule(authInfo, graphObject, runHistoryProvider);
			return graphObject;
		}

		public IQueryable<dynamicGroup> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
		{
			var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
			List<PolicyRule> groups = GetAllGroups(authInfo);
			var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
			// The name match uses ordinal, case-insensitive comparison, so "Sales" matches
			// "SALES". The result is a sequence, which is empty when nothing matches.
			return groups.OfType<PSGroupPolicyRule>().Where(AdminToODataConvertUtils.IsDynamicGroup).Where(dg => { return StringComparer.OrdinalIgnoreCase.Equals(dg.Name, name); })
				.Select(d => { return dynamicGroupConverter.ConvertToGraphObject(d, converterContext); }).Select(d => { return PostProcessRule(authInfo, d, runHistoryProvider); }).AsQueryable();
		}

		public dynamicGroup Add(AuthenticationInfo authInfo, dynamicGroup rule)
		{
			// An Id that is missing or only whitespace gets a fresh random GUID, and a missing
			// TemplateId falls back to Guid.Empty.
			if (string.IsNullOrWhiteSpace(rule.Id))
			{
				rule.Id = Guid.NewGuid().ToString();
			}
			if (string.IsNullOrWhiteSpace(rule.TemplateId))
			{
				rule.TemplateId = Guid.Empty.ToString();
			}
			// The caller becomes both creator and updater, and both timestamps are set. This
			// overwrites whatever the incoming object carried.
			var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);
			rule.CreatedBy = initiator;
			rule.UpdatedBy = initiator;
			rule.WhenCreated = DateTimeOffset.UtcNow;
			rule.WhenUpdated = DateTimeOffset.UtcNow;
			var psDynamicRule = dynamicGroupConverter.ConvertToAdminObject(rule);
			if (communicationManager.AddGroup(authInfo, psDynamicRule))
			{
				// The returned object is converted with a null context and gets no run-history
				// info, unlike the objects from the read paths.
				return dynamicGroupConverter.ConvertToGraphObject(psDynamicRule, null);
			}

			// A false result from AddGroup becomes null rather than an exception.
			return null;
		}

		public bool Delete(AuthenticationInfo authInfo, string id)
		{
			// Guid.Parse throws on a malformed id before DeleteGroup is reached.
			return communicationManager.DeleteGroup(authInfo, Guid.Parse(id));
		}

		public bool RunGroup(AuthenticationInfo authInfo, string id)
		{
			var guid = Guid.Parse(id);
			if (!(communicationManager.GetGroup(authInfo, guid) is PSGroupPolicyRule psDynamicRule && AdminToODataConvertUtils.IsDynamicGroup(psDynamicRule)))
			{
				return false;
			}
			// Only a dynamic group is run, with the ExecuteOutbound flag. A missing or non-dynamic
			// group returns false without calling RunGroup.
			return communicationManager.RunGroup(authInfo, guid, new RuleExecutionContext { Flags = ExecutionFlagsEnum.ExecuteOutbound });
		}

		private static dynamicGroup PostProcessRule(AuthenticationInfo authInfo, dynamicGroup dynamicGroup, IRunHistoryProvider runHistoryProvider)
		{
			// Mutates the given object in place and returns the same instance, so it can sit
			// inside a Select.
			runHistoryProvider?.AddRuleExecutionInfo(authInfo, dynamicGroup);
			return dynamicGroup;
		}

		private List<PolicyRule> GetAllGroups(AuthenticationInfo authInfo)
		{
			// Cached per caller, so every caller reads the groups visible to them.
			return cacheService.GetAllGroups(authInfo, communicationManager);
		}
	}
}
