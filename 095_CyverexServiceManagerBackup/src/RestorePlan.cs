/*
 * Holds restore items keyed by last-state id, so each stored object appears at most once.
 * RestorePlanBuilder adds items through Add, reuses them through Get, and then reads the
 * SoftDeleted and HardDeleted filters, which are evaluated lazily over the current list.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    internal class RestorePlan
    {
        private List<RestorePlanItem> items { get; } = new List<RestorePlanItem>();

        internal RestorePlan()
        {
            items = new List<RestorePlanItem>();
        }

        internal IEnumerable<RestorePlanItem> Items => items;

        /// <summary>
        /// Returns the existing item when one has the same id, so adding the same object twice is
        /// harmless.
        /// </summary>
        internal RestorePlanItem Add(GraphObject lastState)
        {
            var planItem = Get(lastState.GetId());
            if (planItem == null)
            {
                planItem = new RestorePlanItem(lastState);
                items.Add(planItem);
            }
            return planItem;
        }

        /// <summary>
        /// Linear scan; returns null when no item has that id.
        /// </summary>
        internal RestorePlanItem Get(string lastStateId)
        {
            return items.FirstOrDefault(item => item.LastState.GetId() == lastStateId);
        }

        public IEnumerable<RestorePlanItem> SoftDeleted => items.Where(item => item.ObjectState == ObjectState.SoftDeleted);

        public IEnumerable<RestorePlanItem> HardDeleted => items.Where(item => item.ObjectState == ObjectState.HardDeleted);
    }
}
