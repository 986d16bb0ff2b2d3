/*
 * Converts a restricted group between the graph model restrictedGroup and the admin-side
 * PSGroupPolicyRule. After the shared base mapping, it forces the admin rule's classification and
 * moves the extension id from the source slot to the target slot. It then copies membership rules,
 * thresholds, flags, approval, restriction and notification settings, post commands, output
 * settings and form ids. The graph-direction overload mirrors the same fields. It does not touch
 * RuleType, Type or SourceExtId, because those exist only as admin-side constants.
 */
using Cyverex.Api.Graph;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;

namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    internal sealed class RestrictedGroupConverter : RuleConverter<PSGroupPolicyRule, Model.restrictedGroup>
    {
        protected override PSGroupPolicyRule CreateAdminInstance()
        {
            return new PSGroupPolicyRule();
        }
        protected override Model.restrictedGroup CreateGraphInstance()
        {
            return new Model.restrictedGroup();
        }

        protected override void ConvertToAdminObject(PSGroupPolicyRule adminObject, Model.restrictedGroup graphObject)
        {
            // Must stay first: the assignments below overwrite the Validation RuleType and the
            // SourceExtId that the base just set.
            base.ConvertToAdminObject(adminObject, graphObject);

            // Process replaces the Validation default that the base assigns to every rule.
            adminObject.RuleType = RuleTypeEnum.Process;
            // Runbook is the same handle value that RunbookConverter assigns.
            adminObject.Type = RuleTypeHandleEnum.Runbook;            
            // The base copied graphObject.ExtensionId into SourceExtId. Here that value is
            // cleared, and the same id is stored as TargetExtension on the next line instead.
            adminObject.SourceExtId = null;
            adminObject.TargetExtension = graphObject.ExtensionId;
            // Group scope rules and membership rules are two separate lists that share one
            // conversion helper.
            adminObject.GroupScopeMembershipRules = graphObject.GroupScopeRules.ConvertGroupMembershipRules();
            adminObject.MembershipRules = graphObject.MembershipRules.ConvertGroupMembershipRules();
            adminObject.SaveChangeHistory = graphObject.SaveChangeHistory;
            adminObject.PostCommands = graphObject.PostCommands.ConvertCommands();
            adminObject.OutputVarVals = graphObject.OutputSettings.ConvertExtSetVals();
            // Both thresholds are copied unchanged, with no range check in this converter.
            adminObject.AddMembersThreshold = graphObject.AddMembersThreshold;
            adminObject.RemoveMembersThreshold = graphObject.RemoveMembersThreshold;
            adminObject.Deactivated = graphObject.Deactivated;
            adminObject.PublishToSelfService = graphObject.PublishToSelfService;
            adminObject.ApprovalEnabled = graphObject.ApprovalEnabled;
            adminObject.ApprovalSettings = graphObject.ApprovalSettings.ConvertApprovalSettings();
            // Restriction settings use the same helper as approval settings, so both must have the
            // same shape.
            adminObject.RestrictionSettings = graphObject.RestrictionSettings.ConvertApprovalSettings();
            adminObject.NotificationSettings = graphObject.NotificationRules.ConvertWorkItemNotificationConfig();
            adminObject.FormId = graphObject.FormIDs.ConvertFormId();
        }

        protected override void ConvertToGraphObject(Model.restrictedGroup graphObject, PSGroupPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            // This overwrites the ExtensionId that the base set from SourceExtId, so the graph
            // object reports the target extension rather than the source.
            graphObject.ExtensionId = adminObject.TargetExtension;
            graphObject.GroupScopeRules = adminObject.GroupScopeMembershipRules.ConvertGroupMembershipRules();
            graphObject.MembershipRules = adminObject.MembershipRules.ConvertGroupMembershipRules();
            graphObject.SaveChangeHistory = adminObject.SaveChangeHistory;            
            graphObject.PostCommands = adminObject.PostCommands.ConvertCommands();
            graphObject.OutputSettings = adminObject.OutputVarVals.ConvertExtSetVals();
            graphObject.AddMembersThreshold = adminObject.AddMembersThreshold;
            graphObject.RemoveMembersThreshold = adminObject.RemoveMembersThreshold;
            graphObject.Deactivated = adminObject.Deactivated;
            graphObject.PublishToSelfService = adminObject.PublishToSelfService;
            graphObject.ApprovalEnabled = adminObject.ApprovalEnabled;
            graphObject.ApprovalSettings = adminObject.ApprovalSettings.ConvertApprovalSettings();
            graphObject.RestrictionSettings = adminObject.RestrictionSettings.ConvertApprovalSettings();
            graphObject.NotificationRules = adminObject.NotificationSettings.ConvertWorkItemNotificationConfig();
            graphObject.FormIDs = adminObject.FormId.ConvertFormId();
        }
    }
}
