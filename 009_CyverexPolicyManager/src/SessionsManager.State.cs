using System;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    partial class SessionsManager
    {
        /// <summary>
        /// The session checker the timer pulse starts on its own thread (state: this manager): removes the workers
        /// that are marked, expired or faulted, then lets the next pulse start another check.
        /// </summary>
        private static void CheckerWorkThread(object state)
        {
            var manager = (SessionsManager)state;
            PolicyManagerWindowsService.GetLog().Trace("CheckerWorkThread>>");
            try
            {
                manager.CleanUpProcesses();
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "CheckerWorkThread");
            }
            finally
            {
                manager.CheckerWork = false;
                PolicyManagerWindowsService.GetLog().Trace("CheckerWorkThread<<");
            }
        }

        /// <summary>
        /// Tells the consoles subscribed to the service's events (RulesService.SendStatus) what runs now: the first
        /// rule a worker's current task runs, or Idle when no worker runs one.
        /// </summary>
        public void SendRunningState()
        {
            Guid executing = Guid.Empty;
            lock (_sessionsInfo)
            {
                var task = SessionsInfo.Select(s => s.CurrentTask).FirstOrDefault(t => t?.ExecutingRules != null && t.ExecutingRules.Count > 0);
                if (task != null)
                {
                    var first = task.ExecutingRules[0];
                    var rule = first as PolicyRule ?? (first as RuleManager.PostRunItem)?.Rule;
                    executing = rule?.RuleId ?? Guid.Empty;
                }
            }

            RulesService.SendStatus(new ServiceExecutionStatusInfo
            {
                Status = executing == Guid.Empty ? ServiceExecutionStatusEnum.Idle : ServiceExecutionStatusEnum.RunRule,
                ExecutingRule = executing
            });
        }

        /// <summary>
        /// A worker reports the next rule it runs: the subscribed consoles get it as the running rule.
        /// </summary>
        public void SendRunningState(Guid sessionId, Guid ruleId, string ruleName)
        {
            PolicyManagerWindowsService.GetLog().Trace("SendRunningState: session {0} runs rule {1} '{2}'", sessionId, ruleId, ruleName);
            RulesService.SendStatus(new ServiceExecutionStatusInfo
            {
                Status = ServiceExecutionStatusEnum.RunRule,
                ExecutingRule = ruleId
            });
        }
    }
}
