/*
 * Specializes PolicyRuleService for object pickers of type PSQueryPolicyRule drawn from the
 * caller's rules, and also filters the listing by the picker permission.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.Api.Core.Converters;
    using Cyverex.PolicyManager.Common;

    internal sealed class ObjectPickerService : PolicyRuleService<PSQueryPolicyRule>, Contracts.Services.IObjectPickerService
    {
        public ObjectPickerService(Contracts.Services.IAccessCheckService accessCheckService, Contracts.Services.IAdminObjectsService adminObjectsService)
            : base(accessCheckService, adminObjectsService)
        {            
        }

        /// <summary>
        /// Where is deferred, so the permission check runs while the result is enumerated and runs
        /// again on every enumeration. Each rule repeats the role and scope lookups made by
        /// IsObjectPickerAllowed.
        /// </summary>
        public override IEnumerable<PSQueryPolicyRule> GetAll(AuthenticationInfo authInfo)
        {
            return base.GetAll(authInfo).Where(r => this.RuleAllowed(authInfo, r));
        }

        /// <summary>
        /// Returns true for rules that AdminToODataConvertUtils does not classify as object
        /// pickers.
        /// </summary>
        protected override bool FilterRule(PSQueryPolicyRule rule)
        {
            return !AdminToODataConvertUtils.IsObjectPicker(rule);
        }

        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
        {
            return this.adminObjectsService.GetRules(authInfo);
        }

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
        {
            return this.accessCheckService.IsObjectPickerAllowed(authInfo, rule);
        }
    }
}
