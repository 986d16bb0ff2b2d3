/*
 * Models one run of a rule or job as a directory object: when it started and stopped, its state
 * and result, the actions it ran, the messages it logged and its place in a tree of parent and
 * child records. Each property stores its value through GetMember and SetMember under its own
 * name. Several members are tagged Computed, and the class is marked so that creation and update
 * are disabled.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public class executionRecord : directoryObject
    {
        public executionRecord() : base()
        {
        }

        /// <summary>
        /// Both times are nullable, so a record can exist before it starts or stops, whereas
        /// duration below is a plain TimeSpan.
        /// </summary>
        [DefaultSet, System]
        public DateTime? startedDateTime { get => GetMember<DateTime?>("startedDateTime"); set => SetMember(value, "startedDateTime"); }

        [DefaultSet, System]
        public DateTime? stoppedDateTime { get => GetMember<DateTime?>("stoppedDateTime"); set => SetMember(value, "stoppedDateTime"); }

        [DefaultSet, System, Computed]
        public TimeSpan duration { get => GetMember<TimeSpan>("duration"); set => SetMember(value, "duration"); }

        [DefaultSet, System]
        public executionState executionState { get => GetMember<executionState>("executionState"); set => SetMember(value, "executionState"); }

        [DefaultSet, System]
        public executionResult executionResult { get => GetMember<executionResult>("executionResult"); set => SetMember(value, "executionResult"); }

        [DefaultSet, DisplayName("Execution Stats"), Computed]
        public string statsText { get => GetMember<string>("statsText"); set => SetMember(value, "statsText"); }

        /// <summary>
        /// actionRecord derives from this class, so each action entry carries the full set of
        /// members again, including its own actions, children and messages.
        /// </summary>
        public actionRecord[] actions { get => GetMember<actionRecord[]>("actions"); set => SetMember(value, "actions"); }

        [System]
        public executionMessage[] messages { get => GetMember<executionMessage[]>("messages"); set => SetMember(value, "messages"); }

        /// <summary>
        /// failureMessages is a separate array from messages; nothing here copies entries between
        /// them.
        /// </summary>
        [System]
        public executionMessage[] failureMessages { get => GetMember<executionMessage[]>("failureMessages"); set => SetMember(value, "failureMessages"); }

        
        [System, Computed]
        public executionError[] errors { get => GetMember<executionError[]>("errors"); set => SetMember(value, "errors"); }

        [System]
        public int executionCount { get => GetMember<int>("executionCount"); set => SetMember(value, "executionCount"); }

        [System]
        public string sourceRuleId { get => GetMember<string>("sourceRuleId"); set => SetMember(value, "sourceRuleId"); }

        /// <summary>
        /// The source rule is kept three ways under separate keys: as an object, as its id and as
        /// its object type string.
        /// </summary>
        [System]
        public rule sourceRule { get => GetMember<rule>("sourceRule"); set => SetMember(value, "sourceRule"); }

        [System]
        public string sourceRuleObjectType { get => GetMember<string>("sourceRuleObjectType"); set => SetMember(value, "sourceRuleObjectType"); }

        [System]
        public string executionPath { get => GetMember<string>("executionPath"); set => SetMember(value, "executionPath"); }

        [System]
        public int executionDepth { get => GetMember<int>("executionDepth"); set => SetMember(value, "executionDepth"); }

        [System, Computed]
        public string parentId { get => GetMember<string>("parentId"); set => SetMember(value, "parentId"); }

        [System, Computed]
        public string fullExecutionPath { get => GetMember<string>("fullExecutionPath"); set => SetMember(value, "fullExecutionPath"); }

        /// <summary>
        /// parent, childItems and transitiveChildItems carry no attributes; they sit under distinct
        /// keys, and this class does not keep any of the three in step with the others.
        /// </summary>
        public executionRecord parent { get => GetMember<executionRecord>("parent"); set => SetMember(value, "parent"); }

        public executionRecord[] childItems { get => GetMember<executionRecord[]>("childItems"); set => SetMember(value, "childItems"); }

        public executionRecord[] transitiveChildItems { get => GetMember<executionRecord[]>("transitiveChildItems"); set => SetMember(value, "transitiveChildItems"); }

        [System]
        public ruleRunMode runMode { get => GetMember<ruleRunMode>("runMode"); set => SetMember(value, "runMode"); }

        [System]
        public bool idleRun { get => GetMember<bool>("idleRun"); set => SetMember(value, "idleRun"); }

        public Statistics.performanceCounter[] performanceCounters { get => GetMember<Statistics.performanceCounter[]>("performanceCounters"); set => SetMember(value, "performanceCounters"); }
    }
}
