/*
 * Restarts the DNS service by supplying its single name to the stop-then-start loop in
 * RestartServices. Reporting and cancellation are handled by that base class.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RestartDNS : RestartServices
    {
        public override AgentOp AgentOp => AgentOp.RestartDNS;

        public override string Name => Resources.Actions.ActionName_RestartDNS;

        public override string[] Services => new string[] { "DNS" };

        public RestartDNS(ILog log, IScmUtilService scmUtil) : base(log, scmUtil)
        {

        }
    }
}
