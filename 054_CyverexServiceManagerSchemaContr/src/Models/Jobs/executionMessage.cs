/*
 * Models one message logged during an execution as a persistent entity, naming its source, target
 * and host, its severity, parameters and errors, and where it sits in the execution tree through a
 * path, a depth and a parent id.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    public class executionMessage : persistentEntity
    {
        public executionMessage() : base()
        {
        }

        /// <summary>
        /// source, target and host each appear twice, once as a softLink and once as a plain id
        /// string under a separate key, and setting one does not fill in the other.
        /// </summary>
        [DefaultSet, System]
        public softLink source { get => GetMember<softLink>("source"); set => SetMember(value, "source"); }

        [System]
        public string sourceId { get => GetMember<string>("sourceId"); set => SetMember(value, "sourceId"); }

        [DefaultSet, System]
        public softLink target { get => GetMember<softLink>("target"); set => SetMember(value, "target"); }

        [System]
        public string targetId { get => GetMember<string>("targetId"); set => SetMember(value, "targetId"); }

        /// <summary>
        /// message is the only member here that is also in the AnrSet.
        /// </summary>
        [DefaultSet, AnrSet, System]
        public string message { get => GetMember<string>("message"); set => SetMember(value, "message"); }

        [DefaultSet, System]
        public softLink host { get => GetMember<softLink>("host"); set => SetMember(value, "host"); }

        [System]
        public string hostId { get => GetMember<string>("hostId"); set => SetMember(value, "hostId"); }

        [DefaultSet, System]
        public severity severity { get => GetMember<severity>("severity"); set => SetMember(value, "severity"); }

        [DefaultSet, System]
        public string resourceId { get => GetMember<string>("resourceId"); set => SetMember(value, "resourceId"); }

        [System]
        public keyValuePair[] parameters { get => GetMember<keyValuePair[]>("parameters"); set => SetMember(value, "parameters"); }

        [System]
        public executionError[] errors { get => GetMember<executionError[]>("errors"); set => SetMember(value, "errors"); }

        /// <summary>
        /// executionPath, executionDepth and parentId use the same keys as on executionRecord, but
        /// parentId is not tagged Computed here.
        /// </summary>
        [System]
        public string executionPath { get => GetMember<string>("executionPath"); set => SetMember(value, "executionPath"); }

        [System]
        public int executionDepth { get => GetMember<int>("executionDepth"); set => SetMember(value, "executionDepth"); }

        [System]
        public string parentId { get => GetMember<string>("parentId"); set => SetMember(value, "parentId"); }
    }
}
