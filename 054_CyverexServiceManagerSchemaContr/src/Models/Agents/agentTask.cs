/*
 * Records one command dispatched to an agent as an entity. It tracks creation, modification, start
 * and completion times and the last heartbeat. It holds the command and its result, the execution
 * state, errors and overall result. It also links to the agent and the action, both by id and by
 * object. command and commandResult use the abstract base types, so any concrete command or result
 * subclass can be stored.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentTask : entity
    {
        /// <summary>
        /// Marked Generated for Insert only. lastModifiedDateTime below combines the Insert and
        /// Update flags, so only that timestamp is flagged for both operations.
        /// </summary>
        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Insert)]
        public DateTime createdDateTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }

        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Insert | GeneratedOption.Update)]
        public DateTime lastModifiedDateTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }
        
        [System]
        [DefaultSet]
        public DateTime heartBeatDateTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Nullable, unlike the three System timestamps above, so a task that has not started or
        /// finished can hold null here.
        /// </summary>
        public DateTime? startedDateTime
        {
            get { return GetMember<DateTime?>(); }
            set { SetMember(value); }
        }

        public DateTime? completionDatetime
        {
            get { return GetMember<DateTime?>(); }
            set { SetMember(value); }
        }
        
        /// <summary>
        /// agentId and actionId sit beside the System-flagged agent and action objects. Nothing in
        /// this class ties each id to its matching object.
        /// </summary>
        public string agentId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string actionId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public agentCommand command
        {
            get { return GetMember<agentCommand>(); }
            set { SetMember(value); }
        }

        public agentCommandResult commandResult
        {
            get { return GetMember<agentCommandResult>(); }
            set { SetMember(value); }
        }

        public taskExecutionState executionState
        {
            get { return GetMember<taskExecutionState>(); }
            set { SetMember(value); }
        }

        [System]
        public executionError[] errors
        {
            get { return GetMember<executionError[]>(); }
            set { SetMember(value); }
        }

        [System]
        public executionResult executionResult
        {
            get { return GetMember<executionResult>(); }
            set { SetMember(value); }
        }

        [System]
        public agent agent
        {
            get { return GetMember<agent>(); }
            set { SetMember(value); }
        }

        [System]
        public actionRecord action
        {
            get { return GetMember<actionRecord>(); }
            set { SetMember(value); }
        }
    }
}
