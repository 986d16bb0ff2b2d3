/*
 * WCF contract for group rules, carried as PolicyRule and addressed by ruleId: list, add, get,
 * update and delete, run one now, or preview it as PpObj items. PreviewGroupRules previews a list
 * of CmdLetCommand items under the same RuleExecutionContext.
 */
namespace Cyverex.PolicyManager.Common
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IGroupsManager
    {
        [OperationContract]
        List<PolicyRule> ListGroups();
        [OperationContract]
        bool AddGroup(PolicyRule rule);
        [OperationContract]
        bool DeleteGroup(Guid ruleId);
        [OperationContract]
        PolicyRule GetGroup(Guid ruleId);
        [OperationContract]
        bool UpdateGroup(PolicyRule rule);
        [OperationContract]
        bool RunGroupNow(Guid ruleId, RuleExecutionContext context);
        [OperationContract]
        List<PpObj> PreviewGroup(Guid ruleId, RuleExecutionContext context);
        [OperationContract]
        List<PpObj> PreviewGroupRules(List<CmdLetCommand> commands, RuleExecutionContext context);
    }
}
