/*
 * Represents one object in a restore plan, built from its stored last state, which supplies its
 * name, type, paths, original id and hybrid flag. Its nature is fixed at construction. The builder
 * fills in state, records and on-prem source afterwards. Links are compared by last-state id, so
 * the same object is linked only once.
 */
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    internal class RestorePlanItem
    {
        private readonly List<RestorePlanItem> links = new List<RestorePlanItem>();

        /// <summary>
        /// A directory object counts as AD even if it is also an Office object; an Office object is
        /// Synced when it is synced and Office otherwise; anything else keeps the default Other.
        /// </summary>
        internal RestorePlanItem(GraphObject lastState)
        {
            LastState = lastState;
            if (LastState.IsDirectoryObject())
                ObjectNature = ObjectNature.AD;
            else if (LastState.IsOfficeObject())
                ObjectNature = LastState.IsSynced() ? ObjectNature.Synced : ObjectNature.Office;
        }

        internal void AddLink(RestorePlanItem linkItem)
        {
            if (!HasLink(linkItem))
                links.Add(linkItem);
        }

        internal bool HasLink(RestorePlanItem linkItem)
        {
            return Links.Any(item => item.LastState.GetId() == linkItem.LastState.GetId());
        }

        internal string ObjectType => LastState.GetObjectType();

        internal string ObjectName => LastState.GetObjectName();

        internal ObjectNature ObjectNature { get;  }

        internal ObjectState ObjectState { get; set; }

        internal GraphObject LastState { get; }

        internal string StoredPath => LastState.GetObjectPath();

        internal string OriginalPath => LastState.GetOriginalPath();

        internal string OriginalId => LastState.GetOriginalId();

        internal bool IsHybrid => LastState.IsSynced();

        internal RestorePlanItem OnPremSource { get; set; }

        internal IEnumerable<RestorePlanItem> Links => links;

        internal IEnumerable<GraphObject> Records { get; set; }

        /// <summary>
        /// Appends the on-prem source in parentheses, for example "Name: A Type: user State:
        /// SoftDeleted Nature: Synced(Name: A ...)".
        /// </summary>
        public override string ToString()
        {
            var text = $"Name: {ObjectName} Type: {ObjectType} State: {ObjectState} Nature: {ObjectNature}";
            if (OnPremSource != null)
                text += $"({OnPremSource.ToString()})";
            return text;
        }
    }
}
