/*
 * Serves restricted-group policy rules as query results and passes writes through to the
 * communication manager. Each read fetches group rules, keeps only PSGroupPolicyRule instances
 * that AdminToODataConvertUtils.IsRestrictedGroup accepts, and converts each to restrictedGroup
 * with a context built from cached extensions and the request options. Each result then goes
 * through PostProcessRule, which adds run history when an IRunHistoryProvider is registered. Add
 * fills in identity, template and audit fields before converting back to the admin model. Delete
 * and RunGroup send a parsed Guid onward.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.Core.Converters;
using System.Linq.Expressions;

namespace Cyverex.Api.Core.Providers
{
    /// <summary>
    /// Restricted group provider
    /// </summary>
    internal sealed class RestrictedGroupProvider : IRestrictedGroupProvider
    {
        private readonly ICommunicationManager communicationManager;
        /// <summary>
        /// Converts both ways between the admin PSGroupPolicyRule and the graph restrictedGroup.
        /// The graph direction takes a converter context, which Add passes as null.
        /// </summary>
        private readonly IAdminObjectConverter<PSGroupPolicyRule, restrictedGroup> restrictedGroupConverter;
        private readonly ICacheService cacheService;
        /// <summary>
        /// Used only to look up IRunHistoryProvider on each call. The `as` cast gives null when
        /// that service is not registered, and PostProcessRule allows for that.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="RestrictedGroupProvider"/> class.
        /// </summary>
        public RestrictedGroupProvider(ICommunicationManager communicationManager, IAdminObjectConverter<PSGroupPolicyRule, restrictedGroup> restrictedGroupConverter, ICacheService cacheService, IServiceProvider serviceProvider)
        {
            this.communicationManager = communicationManager;
            this.restrictedGroupConverter = restrictedGroupConverter;
            this.cacheService = cacheService;
            this.serviceProvider = serviceProvider;
        }

        #region IRestrictedGroupProvider implementation

        /// <see cref="IRestrictedGroupProvider"/>
        public IQueryable<restrictedGroup> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // OfType, Where and Select are deferred over the cached list. Filtering, conversion
            // and run-history lookup therefore happen when the caller enumerates the returned
            // IQueryable, not inside this method.
            return GetAllGroups(authInfo)
                .OfType<PSGroupPolicyRule>()
                .Where(AdminToODataConvertUtils.IsRestrictedGroup)
                .Select(d => restrictedGroupConverter.ConvertToGraphObject(d, converterContext))
               .Select(d => PostProcessRule(authInfo, d, runHistoryProvider)).AsQueryable();
        }

        /// <see cref="IRestrictedGroupProvider"/>
        public restrictedGroup GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            // Guid.Parse throws for a null or non-Guid id, so a malformed id raises an exception
            // rather than producing a null result.
            var parsedId = Guid.Parse(id);
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            var rule = communicationManager.GetGroup(authInfo, parsedId) as PSGroupPolicyRule;

            // A missing rule, a rule of another type (the cast gives null), or a group rule that
            // is not a restricted group all return null.
            if (rule == null || !AdminToODataConvertUtils.IsRestrictedGroup(rule))
            {
                return null;
            }

            var restrictedGroup = restrictedGroupConverter.ConvertToGraphObject(rule, converterContext);

            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            restrictedGroup = PostProcessRule(authInfo, restrictedGroup, runHistoryProvider);

            return restrictedGroup;
        }

        /// <see cref="IRestrictedGroupProvider"/>
        public IQueryable<restrictedGroup> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            var allGroups = GetAllGroups(authInfo);

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            return allGroups
                .OfType<PSGroupPolicyRule>()
                .Where(AdminToODataConvertUtils.IsRestrictedGroup)
                .Where(rg => StringComparer.OrdinalIgnoreCase.Equals(rg.Name, name))
                .Select(d => restrictedGroupConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider)).AsQueryable();
        }

        /// <see cref="IRestrictedGroupProvider"/>
        public restrictedGroup Add(AuthenticationInfo authInfo, restrictedGroup rule)
        {
            // A blank or whitespace Id gets a new Guid, so the admin object always carries an
            // identifier when it is sent.
            if (string.IsNullOrWhiteSpace(rule.Id))
            {
                rule.Id = Guid.NewGuid().ToString();
            }

            // A missing TemplateId defaults to the empty Guid string rather than staying null.
            if (string.IsNullOrWhiteSpace(rule.TemplateId))
            {
                rule.TemplateId = Guid.Empty.ToString();
            }

            var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);

            rule.CreatedBy = initiator;
            rule.UpdatedBy = initiator;
            // UtcNow is read twice, so WhenCreated and WhenUpdated may differ by a few ticks.
            rule.WhenCreated = DateTimeOffset.UtcNow;
            rule.WhenUpdated = DateTimeOffset.UtcNow;

            var adminRule = restrictedGroupConverter.ConvertToAdminObject(rule);

            var response = communicationManager.AddGroup(authInfo, adminRule);

            // AddGroup reports success as a bool. On success the caller gets a fresh conversion of
            // the sent admin object, made with a null context and without run-history info. On
            // failure the caller gets null.
            if (response)
            {
                return restrictedGroupConverter.ConvertToGraphObject(adminRule, null);
            }

            return null;
        }

        /// <see cref="IRestrictedGroupProvider"/>
        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            var parsedId = Guid.Parse(id);

            return communicationManager.DeleteGroup(authInfo, parsedId);
        }

        /// <see cref="IRestrictedGroupProvider"/>
        public bool RunGroup(AuthenticationInfo authInfo, string id)
        {
            var parsedId = Guid.Parse(id);
            var rule = communicationManager.GetGroup(authInfo, parsedId) as PSGroupPolicyRule;

            if (rule == null || !AdminToODataConvertUtils.IsRestrictedGroup(rule))
            {
                return false;
            }

            // ForcedExecutionFlag is the only flag set on the execution context. The rule is
            // checked to be a restricted group first, so other group types return false without
            // being run.
            return communicationManager.RunGroup(authInfo, parsedId, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.ForcedExecutionFlag });
        }
        #endregion

        #region private methods
        private static restrictedGroup PostProcessRule(AuthenticationInfo authInfo, restrictedGroup restrictedGroup, IRunHistoryProvider runHistoryProvider)
        {
            // When no run-history provider is registered, the rule is returned unchanged.
            // Otherwise AddRuleExecutionInfo receives the same instance that is returned.
            if (runHistoryProvider != null)
            {
                runHistoryProvider.AddRuleExecutionInfo(authInfo, restrictedGroup);
            }

            return restrictedGroup;
        }

        /// <summary>
        /// The list is cached per caller, so every caller reads the groups visible to them.
        /// </summary>
        private List<PolicyRule> GetAllGroups(AuthenticationInfo authInfo)
        {
            return cacheService.GetAllGroups(authInfo, communicationManager);
        }
        #endregion
    }
}
