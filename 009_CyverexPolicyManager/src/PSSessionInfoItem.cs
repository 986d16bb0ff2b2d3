/*
 * Holds the record kept for one session process: its process id, instance id, lifetime timestamps,
 * state flags, communication channel, init data and current task. PSCurrentTask stores the action
 * and rules of the running task. SortOrder turns the init flags and state into a ranking score.
 */
using System;
using System.Collections;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    internal class PSCurrentTask
    {
        public ActionCommandEnum Action { get; set; }
        public ArrayList ExecutingRules { get; set; }
        public bool IsWebAsync { get; set; }
    }

    internal class PSSessionInfoItem
    {
        public int Pid { get; set; }
        public Guid InstanceId { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ExpireTime { get; set; }
        public DateTime KeepAliveTime { get; set; }
        public DateTime? BusyStateTime { get; set; }
        public SessionState State { get; set; }

        /// <summary>
        /// Adds 100 for sessions whose init flags include CallFromProxy and 10 when State includes
        /// Ready. A ready proxy session scores 110 and a ready non-proxy session scores 10. A null
        /// InitInfo adds nothing.
        /// </summary>
        public int SortOrder
        {
            get
            {
                int result = 0;
                if (InitInfo != null && InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.CallFromProxy))
                {
                    result = result + 100;
                }
                if (State.HasFlag(SessionState.Ready))
                {
                    result = result + 10;
                }
                return result;
            }
        }

        public SessionCommunicationManager ComMgr { get; set; }
        public InitSessionInfo InitInfo { get; set; }
        public bool MarkedToDestroy { get; set; }
        public PSCurrentTask CurrentTask { get; set; }

    }
}
