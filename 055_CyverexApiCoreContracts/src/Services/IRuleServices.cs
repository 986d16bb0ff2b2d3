using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    public interface IAutomationRuleService : IPolicyRuleService<PSQueryPolicyRule>
    {
    }

    public interface IObjectPickerService : IPolicyRuleService<PSQueryPolicyRule>
    {
    }

    public interface IPostRuleService : IPolicyRuleService<PSQueryPolicyRule>
    {
    }

    public interface IDynamicGroupService : IPolicyRuleService<PSGroupPolicyRule>
    {
    }

    public interface IRestrictedGroupService : IPolicyRuleService<PSGroupPolicyRule>
    {
    }
}
