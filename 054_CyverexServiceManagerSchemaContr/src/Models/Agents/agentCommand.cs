/*
 * Abstract base for agent commands. It holds the System-flagged type tag, id, name and the
 * severity used for message logging. Concrete commands assign objectType and name in their
 * constructors. Because base constructors run first, a derived assignment overwrites the one made
 * in forestAgentCommand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public abstract class agentCommand : GraphObject
    {
        [System]
        public string objectType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [System]
        public string id
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [System]
        public string name
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [System]
        public severity messageLogLevel
        {
            get { return GetMember<severity>(); }
            set { SetMember(value); }
        }
    }
}
