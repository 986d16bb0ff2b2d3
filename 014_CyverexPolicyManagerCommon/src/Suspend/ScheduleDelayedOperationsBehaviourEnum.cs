/*
 * When a delayed step runs: immediately, after suspend, or after the previous step, each with an
 * if-no-errors variant, plus RunImmediatelyBefore.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Behaviour
    /// </summary>
    [Serializable]
    public enum ScheduleDelayedOperationsBehaviourEnum
    {
        /// <summary>
        /// Each value is a distinct power of two, from 1 to 0x40.
        /// </summary>
        [EnumMember]
        RunImmediately = 1,
        [EnumMember]
        DelayedExecutionAfterSuspend = 2,
        [EnumMember]
        DelayedExecutionAfterPreviousStep = 4,
        [EnumMember]
        RunImmediatelyIfNoErrors = 8,
        [EnumMember]
        DelayedExecutionAfterSuspendIfNoErrors = 0x10,
        [EnumMember]
        DelayedExecutionAfterPreviousStepIfNoErrors = 0x20,
        [EnumMember]
        RunImmediatelyBefore = 0x40
    }
}
