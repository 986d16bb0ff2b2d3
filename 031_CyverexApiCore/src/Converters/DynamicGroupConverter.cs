/*
 * Maps a dynamic group policy rule both ways between the admin model PSGroupPolicyRule and the
 * graph model dynamicGroup. Each direction first lets the RuleConverter base copy the shared rule
 * fields, then copies the group-specific fields and hands nested structures to the ODataToAdmin
 * and AdminToOData conversion utilities. Only the admin-to-graph direction can anonymize: when the
 * request asks for it, the note and info text are masked and the output settings are filtered and
 * rewritten entry by entry.
 */
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc.AnonymizeData;
using  Cyverex.Api.OData.Admin.Contracts.Model;
using  Cyverex.PolicyManager.Common;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Converters
{
    sealed class DynamicGroupConverter : RuleConverter<PSGroupPolicyRule, dynamicGroup>
    {
        protected override PSGroupPolicyRule CreateAdminInstance() => new PSGroupPolicyRule();

        protected override dynamicGroup CreateGraphInstance() => new dynamicGroup();

        protected override void ConvertToAdminObject(PSGroupPolicyRule adminObject, dynamicGroup graphObject)
        {
            // The base call runs first, so the fixed values set below win over anything the base
            // copied into the same properties.
            base.ConvertToAdminObject(adminObject, graphObject);

            // The rule type and handle type are always set to these constants, whatever the graph
            // object holds.
            adminObject.RuleType = RuleTypeEnum.ptPSRule;
            adminObject.Type = RuleTypeHandleEnum.AD;

            adminObject.Note = graphObject.NoteText;

            adminObject.ApplyNote = graphObject.ApplyNote;
            adminObject.InfoText = graphObject.InfoText;
            adminObject.ApplyInfo = graphObject.ApplyInfo;

            // The admin object never keeps a source extension id from the graph side; only the
            // target extension is carried over.
            adminObject.SourceExtId = null;

            adminObject.TargetExtension = graphObject.ExtensionId;
            adminObject.TargetGroup = ODataToAdminConvertUtils.ConvertObjectIdenitty(graphObject.TargetGroup);
            adminObject.MembershipRules = ODataToAdminConvertUtils.ConvertGroupMembershipRules(graphObject.MembershipRules);


            adminObject.SaveChangeHistory = graphObject.SaveChangeHistory;

            adminObject.PostCommands = ODataToAdminConvertUtils.ConvertCommands(graphObject.PostCommands);
            adminObject.OutputVarVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.OutputSettings);
            adminObject.AddMembersThreshold = graphObject.AddMembersThreshold;
            adminObject.RemoveMembersThreshold = graphObject.RemoveMembersThreshold;

            adminObject.FormId = ODataToAdminConvertUtils.ConvertFormId(graphObject.FormIDs);
        }

        protected override void ConvertToGraphObject(dynamicGroup graphObject, PSGroupPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            // Anonymization is off unless a context with query options exists and explicitly sets
            // IsAnonymizeData to true; a null context or null options count as false.
            bool isAnonymizeData = convertContext?.AdditionalRequestQueryOptions?.IsAnonymizeData == true;

            graphObject.ApplyNote = adminObject.ApplyNote;
            graphObject.ApplyInfo = adminObject.ApplyInfo;

            if (isAnonymizeData == true)
            {
                // The note and info text are passed through AnonymizeHelper.AnonymizeIt with "X"
                // as its second argument before they reach the graph object.
                graphObject.NoteText = AnonymizeHelper.AnonymizeIt(adminObject.Note, "X");
                graphObject.InfoText = AnonymizeHelper.AnonymizeIt(adminObject.InfoText, "X");
            }
            else
            {
                graphObject.NoteText = adminObject.Note;
                graphObject.InfoText = adminObject.InfoText;
            }

            graphObject.ExtensionId = adminObject.TargetExtension;
            graphObject.TargetGroup = AdminToODataConvertUtils.ConvertObjectIdenitty(
                adminObject.TargetGroup);
            graphObject.MembershipRules =
                AdminToODataConvertUtils.ConvertGroupMembershipRules(
                    adminObject.MembershipRules);

            graphObject.SaveChangeHistory = adminObject.SaveChangeHistory;

            graphObject.PostCommands = AdminToODataConvertUtils.ConvertCommands(
                adminObject.PostCommands);
            graphObject.OutputSettings =
                AdminToODataConvertUtils.ConvertExtSetVals(
                    adminObject.OutputVarVals);
            if (isAnonymizeData == true)
            {
                List<ExtSetVal> outputVarVals = new List<ExtSetVal>();

                foreach (ExtSetVal extSetVal in adminObject.OutputVarVals)
                {
                    //capture extSetVal value and then assess anonymization strategy
                    string extSetValVal = extSetVal.Val ?? "";

                    // The helper returns an action for the entry's Id and may rewrite the value
                    // through the ref argument; the rewritten value is what gets stored.
                    AnonymizeAction anonymizationAction =
                        AnonymizeHelper.AnonymizeDGOutput(
                            extSetVal.Id,
                            ref extSetValVal);

                    //if anonymization strategy is to ignore field, then don't add to final list
                    if (anonymizationAction != AnonymizeAction.Skip)
                    {
                        // Each kept entry becomes a new ExtSetVal, so the admin object's own
                        // output values are not changed.
                        outputVarVals.Add(new ExtSetVal
                        {
                            Id = extSetVal.Id,
                            Val = extSetValVal
                        });
                    }
                }

                // This assignment, or the one in the else branch, sets the final OutputSettings
                // and replaces the value assigned earlier.
                graphObject.OutputSettings =
                    AdminToODataConvertUtils.ConvertExtSetVals(outputVarVals);
            }
            else
            {
                graphObject.OutputSettings =
                    AdminToODataConvertUtils.ConvertExtSetVals(
                        adminObject.OutputVarVals);
            }

            graphObject.AddMembersThreshold = adminObject.AddMembersThreshold;
            graphObject.RemoveMembersThreshold = adminObject.RemoveMembersThreshold;

            graphObject.FormIDs = AdminToODataConvertUtils.ConvertFormId(
                adminObject.FormId);
        }
    }
}
