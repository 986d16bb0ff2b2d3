/*
 * Pairs an object's live state with its last stored state; the last-state reader's matching
 * returns a sequence of these.
 */
using System.Net.Http;

using Microsoft.OData.Edm;

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models
{
    public class EntityPair
    {
        /// <summary>
        /// Both arguments are stored as given, with no null checks.
        /// </summary>
        public EntityPair(GraphObject live, GraphObject lastState)
        {
            Live = live;
            LastState = lastState;
        }

        public GraphObject Live { get; set; }
        public GraphObject LastState { get; set; }

    }
}
