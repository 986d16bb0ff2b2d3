using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Cyverex.SuspendTool.Extension.Core;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// How a policy ended: its status and, when it failed, why.
    /// </summary>
    [Serializable]
    public class OperationResult
    {
        public ExecutionResult Status { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// What a policy did to one object: each step as an OpAction, kept so that Undo can restore it.
    /// </summary>
    [Serializable]
    public class OperationData
    {
        public Guid ObjectId { get; set; }

        public string ObjectRawDN { get; set; }

        public TargetSystem Target { get; set; }

        [XmlArray("Actions")]
        [XmlArrayItem("Action")]
        public List<OpAction> ArrObjects { get; set; }
    }

    /// <summary>
    /// One step of a policy: the value before and after, how it ended, and the details its undo needs.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(PrimaryGroupDetails))]
    [XmlInclude(typeof(RemoveGroupDetails))]
    [XmlInclude(typeof(GroupMembersDetails))]
    [XmlInclude(typeof(MoveDetails))]
    [XmlInclude(typeof(ShareAccessDetails))]
    [XmlInclude(typeof(AttrUpdateInfos))]
    public class OpAction
    {
        public string ActionName { get; set; }

        public string ActionDisplay { get; set; }

        public ActionResult Result { get; set; }

        public string OldVal { get; set; }

        public string NewVal { get; set; }

        public string OperationError { get; set; }

        public object Details { get; set; }

        /// <summary>
        /// The first step of that name, or null.
        /// </summary>
        public static OpAction GetActionByName(List<OpAction> actions, string actionName)
        {
            return actions?.FirstOrDefault(a => string.Equals(a.ActionName, actionName, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// A policy's record in a report: how it ended (Header) and what it did (OpeartionData).
    /// </summary>
    [Serializable]
    public class ObjectOperation
    {
        public ObjectOperationHeader Header { get; set; }

        public OperationData OpeartionData { get; set; }
    }

    /// <summary>
    /// Which policy the record is of, and how it ended.
    /// </summary>
    [Serializable]
    public class ObjectOperationHeader
    {
        /// <summary>
        /// The policy's class name, by which the undo finds the policy that made the record.
        /// </summary>
        [XmlAttribute("policy")]
        public string PolicyName { get; set; }

        [XmlAttribute("displayName")]
        public string PolicyDisplayName { get; set; }

        public OperationResult Result { get; set; }
    }
}
