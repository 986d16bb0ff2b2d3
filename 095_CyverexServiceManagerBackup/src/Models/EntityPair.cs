/*
 * Pairs a live graph object with its last stored state; the constructor sets both, and either can
 * be replaced later.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models
{
    public class EntityPair
    {
        public EntityPair(GraphObject live, GraphObject lastState)
        {
            Live = live;
            LastState = lastState;
        }

		public GraphObject Live { get; set; }

		public GraphObject LastState { get; set; }
	}
}
