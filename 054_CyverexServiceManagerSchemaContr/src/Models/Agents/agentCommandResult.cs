/*
 * Abstract base for the results an agent returns. It mirrors agentCommand's objectType, id and
 * name, and adds error and warning lists plus an overall executionResult. Both lists use
 * executionError, so warnings and errors share one shape and differ only by which array holds
 * them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public abstract class agentCommandResult : GraphObject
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
        public executionError[] errors
        {
            get { return GetMember<executionError[]>(); }
            set { SetMember(value); }
        }

        [System]
        public executionError[] warnings
        {
            get { return GetMember<executionError[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// agentTask also carries its own errors and executionResult, so a task and the result it
        /// holds each have these values separately.
        /// </summary>
        [System]
        public executionResult executionResult
        {
            get { return GetMember<executionResult>(); }
            set { SetMember(value); }
        }
    }
}
