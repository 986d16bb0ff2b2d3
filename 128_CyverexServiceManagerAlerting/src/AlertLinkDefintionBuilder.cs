/*
 * Supplies a fixed catalogue of link definitions relating the alerting record types (Rules,
 * RulesHistory, ActionHistory, JobHistory, Alerts, Messages) to each other and to Queries,
 * Connectors, Credentials and notification types. Each definition names a left type, a relation, a
 * right type, flag bits and a constant Guid from the class's fields, and some add join keys and a
 * back-link name. Execution-history links join executionPath to executionPath, with both key names
 * taken via nameof from alertingRecord so a renamed property fails the build instead of leaving a
 * stale string. Nothing changes after construction; GetDefinitions only reads the readonly Guid
 * fields.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Collections.Generic;
using System;

namespace Cyverex.ServiceManager.Alerting
{
    /// <summary>
    /// The instance holds only readonly Guid fields set from literals, so every instance yields
    /// definitions with the same identifiers.
    /// </summary>
    public sealed class AlertLinkDefintionBuilder : ILinkDefintionBuilder
    {
        private readonly Guid ruleConnectorsId = new("3399681c-2a90-4b0f-9d3d-2605a89a3313");
        /// <summary>
        /// Each literal is parsed by new Guid(string) in a field initialiser, so a malformed
        /// literal would throw FormatException when the builder is constructed, not when
        /// definitions are read.
        /// </summary>
        private readonly Guid rulesHistoryId = new("19ad192a-3615-4977-b293-47b88cc2f560");
        /// <summary>
        /// Identifies the RulesHistory-to-Rules link whose Relation is empty; that link is named
        /// only through its back-link lastInstance and joins on the rule's lastInstanceId.
        /// </summary>
        private readonly Guid lastInstanceId = new("ae740ce1-5d3e-424b-b36a-117ce2ab753a");
        /// <summary>
        /// Identifies the RulesHistory-to-ActionHistory actions link, which, like the messages
        /// link, adds PathUnique to CascadeDelete but not TargetOne.
        /// </summary>
        private readonly Guid actionHistoryId = new("f0a1056f-c787-48ef-9a41-63d81284de4c");
        /// <summary>
        /// The Rules-to-Queries savedQuery link sets TargetOne alone, with no keys and no
        /// CascadeDelete flag, and back-link alertRules.
        /// </summary>
        private readonly Guid alertQueryId = new("9c79b8e2-eef5-48fc-8048-c05317f94d09");
        /// <summary>
        /// This and ruleThreatsId both identify Rules-to-Alerts links joined on the alert's ruleId
        /// with CascadeDelete; only this one also sets TargetOne and a back-link.
        /// </summary>
        private readonly Guid ruleAlertsId = new("e391c63f-e5d1-4c71-bbbe-4b0c8718ab43");
        private readonly Guid ruleThreatsId = new("f499b7c0-d3a6-4a9b-9874-fc72ab20f216");
        /// <summary>
        /// Identifies the RulesHistory-to-Alerts generatedAlerts link, which sets no keys and only
        /// CascadeDelete.
        /// </summary>
        private readonly Guid ruleRecordAlertsId = new("72646067-3995-4739-8c35-e47babfbc474");
        private readonly Guid instanceMsgsId = new("ca9b4af8-dfcd-4199-a21e-f275829b3d17");
        /// <summary>
        /// This and actionRecordChildrenId are mirror links under the same relation childItems,
        /// RulesHistory to ActionHistory and back, both keyed on executionPath with back-link
        /// parent, so only the left type tells them apart.
        /// </summary>
        private readonly Guid ruleRecordChildrenId = new("c08b5956-9e4a-4fb0-a50c-3e2546cc2742");
        private readonly Guid actionRecordChildrenId = new("c635cb13-b449-4774-b6a0-e5a95ab9c4aa");
        /// <summary>
        /// Guid parsing ignores letter case, so the upper-case literals here and below yield values
        /// just as the lower-case ones above do; only the hex digits matter.
        /// </summary>
        private readonly Guid alertChangesId = new("7DDFB10C-2651-4B02-9805-74FEE871B03A");
        /// <summary>
        /// Pairs with alertChangesId: both start at Alerts under relation targetItems with
        /// back-link alerts and differ only in right type, HistoryRecords versus JobHistory.
        /// </summary>
        private readonly Guid jobHistoryId = new("cedc35bb-29c6-49e5-bbe6-69ee6ed726ba");
        /// <summary>
        /// The Connectors-to-Credentials link, like savedQuery, sets only TargetOne, with back-link
        /// connectedSystems.
        /// </summary>
        private readonly Guid connectorCredsId = new("5F27DA79-5163-4DC3-BB4F-EFBA0173011F");
        /// <summary>
        /// First of five transitiveChildItems links; all five pair CascadeDelete with
        /// TargetMultiple rather than TargetOne and join executionPath on both sides.
        /// </summary>
        private readonly Guid actionRecordRuleChildrenId = new("FC215450-9680-4EEA-8813-366FFE8A6C61");
        private readonly Guid ruleRecordActionChildrenId = new("A4C6F567-354B-4C58-A9DF-68D98BBBCC0E");
        /// <summary>
        /// Left and right type are both RulesHistory, so this link relates execution records of one
        /// type to each other by matching executionPath values.
        /// </summary>
        private readonly Guid ruleRecordRuleChildrenId = new("DADDC443-CE26-44B9-A9EC-13FF48108CC7");
        private readonly Guid ruleRecordJobChildrenId = new("7FBE90F9-F623-43A7-97C0-45601290FE2F");
        /// <summary>
        /// The JobHistory-to-RulesHistory link is the one stored under this value, so it keeps it and
        /// the RulesHistory-to-JobHistory link has its own.
        /// </summary>
        private readonly Guid jobRecordRuleChildrenId = new("9A37358B-EB88-4939-8FBC-8D72B63BD29B");
        /// <summary>
        /// Links NotificationRules to NotificationChannels with only CascadeDelete and neither keys
        /// nor a back-link.
        /// </summary>
        private readonly Guid notificationRuleChannelsId = new("E8DED1E3-7C09-4744-A7AE-6D1FFC685FBA");
        /// <summary>
        /// Links Rules to Messages under lastVerificationMessages without keys, unlike the messages
        /// link under instanceMsgsId, which starts at RulesHistory and is keyed by executionPath.
        /// </summary>
        private readonly Guid riskRuleVerifyMessagesId = new("F17D30A9-F4FB-4EBB-A783-3E899476CE72");

        /// <summary>
        /// Builds a new array of twenty new LinkDefinition objects on each call, so a caller that
        /// changes a returned definition does not affect later calls. Order follows the array
        /// literal, and nothing sorts the entries or checks for repeated relation names such as
        /// childItems or targetItems.
        /// </summary>
        public IEnumerable<LinkDefinition> GetDefinitions() => new[]
        {
            new LinkDefinition
            {
                // Flags combine with bitwise OR, so this link carries three bits: TargetOne,
                // Collection and CascadeDelete. The generatedAlerts link carries the same three,
                // while the lastInstance link keeps TargetOne and Collection without
                // CascadeDelete.
                Flags = LinkFlags.TargetOne | LinkFlags.Collection | LinkFlags.CascadeDelete,
                LeftType = "Rules",
                Relation = "executionHistory",
                RightType = "RulesHistory",
                UniqueId = rulesHistoryId,
                RightKey = "sourceRuleId",
                BackLink = "sourceRule"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.PathUnique,
                LeftType = "RulesHistory",
                Relation = "actions",
                RightType = "ActionHistory",
                UniqueId = actionHistoryId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne | LinkFlags.Collection,
                LeftType = "RulesHistory",
                Relation = String.Empty,
                RightType = "Rules",
                RightKey = nameof(alertRule.lastInstanceId),
                BackLink = "lastInstance",
                UniqueId = lastInstanceId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne,
                LeftType = "Rules",
                Relation = "savedQuery",
                RightType = "Queries",
                UniqueId = alertQueryId,
                BackLink = "alertRules"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne | LinkFlags.Collection | LinkFlags.CascadeDelete,
                LeftType = "Rules",
                Relation = "generatedAlerts",
                RightType = "Alerts",
                RightKey = nameof(alert.ruleId),
                UniqueId = ruleAlertsId,
                BackLink = nameof(alert.originatingAlertingRule)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Collection | LinkFlags.CascadeDelete,
                LeftType = "Rules",
                Relation = "threatAlerts",
                RightType = "Alerts",
                RightKey = nameof(alert.ruleId),
                UniqueId = ruleThreatsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete,
                LeftType = "RulesHistory",
                Relation = nameof(alertingRecord.generatedAlerts),
                RightType = "Alerts",
                UniqueId = ruleRecordAlertsId 
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.PathUnique,
                LeftType = "RulesHistory",
                LeftKey = nameof(alertingRecord.executionPath),
                Relation = "messages",
                RightType = "Messages",
                UniqueId = instanceMsgsId,
                RightKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne | LinkFlags.CascadeDelete | LinkFlags.PathUnique,
                LeftType = "RulesHistory",
                Relation = "childItems",
                BackLink = "parent",
                RightType = "ActionHistory",
                UniqueId = ruleRecordChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne | LinkFlags.CascadeDelete | LinkFlags.PathUnique,
                LeftType = "ActionHistory",
                Relation = "childItems",
                BackLink = "parent",
                RightType = "RulesHistory",
                UniqueId = actionRecordChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition 
            {
                Flags = LinkFlags.TargetOne | LinkFlags.CascadeDelete,
                LeftType = "Alerts",
                Relation = "targetItems",
                RightType = "HistoryRecords",
                UniqueId = alertChangesId,
                BackLink = "alerts"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.TargetOne | LinkFlags.CascadeDelete,
                LeftType = "Alerts",
                Relation = "targetItems",
                RightType = "JobHistory",
                UniqueId = jobHistoryId,
                BackLink = "alerts"
            },
            new LinkDefinition
            {
                Flags =  LinkFlags.TargetOne,
                LeftType = "Connectors",
                Relation = "credentials",
                RightType = "Credentials",
                UniqueId = connectorCredsId,
                BackLink = "connectedSystems"
            },
            new LinkDefinition
            {
                Flags =  LinkFlags.CascadeDelete | LinkFlags.TargetMultiple,
                LeftType = "ActionHistory",
                Relation = "transitiveChildItems",
                RightType = "RulesHistory",
                UniqueId = actionRecordRuleChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.TargetMultiple,
                LeftType = "RulesHistory",
                Relation = "transitiveChildItems",
                RightType = "ActionHistory",
                UniqueId = ruleRecordActionChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.TargetMultiple,
                LeftType = "RulesHistory",
                Relation = "transitiveChildItems",
                RightType = "RulesHistory",
                UniqueId = ruleRecordRuleChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.TargetMultiple,
                LeftType = "RulesHistory",
                Relation = "transitiveChildItems",
                RightType = "JobHistory",
                UniqueId = ruleRecordJobChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete | LinkFlags.TargetMultiple,
                LeftType = "JobHistory",
                Relation = "transitiveChildItems",
                RightType = "RulesHistory",
                UniqueId = jobRecordRuleChildrenId,
                RightKey = nameof(alertingRecord.executionPath),
                LeftKey = nameof(alertingRecord.executionPath)
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete,
                LeftType = "NotificationRules",
                Relation = "channels",
                RightType = "NotificationChannels",
                UniqueId = notificationRuleChannelsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.CascadeDelete,
                LeftType = "Rules",
                Relation = "lastVerificationMessages",
                RightType = "Messages",
                UniqueId = riskRuleVerifyMessagesId
            }
        };


    }
}
