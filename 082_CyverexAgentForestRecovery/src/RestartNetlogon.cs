/*
 * Restarts the NetLogon service by giving its name to the stop-then-start loop in RestartServices.
 * Reporting and cancellation are handled by that base class.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RestartNetlogon : RestartServices
    {
        public override AgentOp AgentOp => AgentOp.RestartNetlogon;

        public override string Name => Resources.Actions.ActionName_RestartNetLogon;

        public override string[] Services => new string[] { "NetLogon" };

        public RestartNetlogon(ILog log, IScmUtilService scmUtil) : base(log, scmUtil)
        {
        }
    }
}
