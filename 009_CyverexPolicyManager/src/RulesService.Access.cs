using System;
using System.Collections.Generic;
using System.ServiceModel;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The caller's checks the operations make (its access list, the web portal's and the API's headers) and the
    /// event subscribers' clean-up.
    /// </summary>
    internal partial class RulesService
    {
        /// <summary>Whether the caller may use the rule: administrators all, other roles the rules their access list reaches.</summary>
        private bool CanExecuteRule(Guid ruleId)
        {
            var accessList = ExecutionOperationContext.GetExecutionOperationContext().AccessList;
            return accessList != null && (accessList.RoleType.HasFlag(RoleTypeEnum.Administrator) || accessList.AllowExecute(ruleId));
        }

        /// <summary>Groups are rules of their own kind: the same check.</summary>
        private bool CanExecuteGroup(Guid groupId)
        {
            return CanExecuteRule(groupId);
        }

        /// <summary>A string header of the call being served (the portal's and the API's delegated caller); null when absent.</summary>
        internal static string GetHeader(string name, string ns)
        {
            var headers = OperationContext.Current?.IncomingMessageHeaders;
            var index = headers?.FindHeader(name, ns) ?? -1;
            return index < 0 ? null : headers.GetHeader<string>(index);
        }

        /// <summary>Web queries answer at once; other web rules run as tasks the portal polls with CheckAsyncOps.</summary>
        private static bool IsAsyncWebRule(PolicyRule rule)
        {
            return rule.Type != RuleTypeHandleEnum.WebQueryTemplate && rule.Type != RuleTypeHandleEnum.WebQueryCommand;
        }

        /// <summary>A subscriber's channel closed: its callbacks leave the events.</summary>
        private void EventService_Closed(object sender, EventArgs e)
        {
            PolicyManagerWindowsService.GetLog().Trace("EventService_Closed>>");
            if (sender is IEventSystemCallback callback)
            {
                _messageReceived -= callback.OnMessageReceived;
                _updateServiceStatus -= callback.OnUpdateStatus;
            }
        }

        /// <summary>
        /// The first Microsoft 365 sign-in makes the signed-in account a member of the Global Administrators role
        /// (a trustee by its object id, as RolesManager reads it).
        /// </summary>
        private void AddGlobalAdmin(Ms365Identity identity)
        {
            if (identity == null)
                return;

            var role = _ruleManager.DbManager.GetRoles().Find(r => r.RoleType == RoleTypeEnum.GlobalAdmin);
            if (role == null)
                return;

            if (role.RoleDefinition == null)
                role.RoleDefinition = new List<RoleDefinition>();
            role.RoleDefinition.Add(new RoleDefinition
            {
                IsDisabled = false,
                Name = identity.UserPrincipalName,
                TrusteesRule = new GroupMembershipRule
                {
                    Id = Guid.NewGuid(),
                    Name = string.Empty,
                    Type = MembershipTypenum.IncludeObjects,
                    Objects = new List<ObjectIdentity>
                    {
                        new ObjectIdentity
                        {
                            DisplayName = identity.UserPrincipalName,
                            Id = identity.ObjectId.ToString(),
                            IdentType = "User",
                            IdFieldName = "ObjectId"
                        }
                    }
                }
            });
            _ruleManager.DbManager.UpdateRole(role);
            _ruleManager.RolesManager.ClearCache();
        }
    }
}
