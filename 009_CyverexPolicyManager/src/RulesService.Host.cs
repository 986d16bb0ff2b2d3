using System.ServiceModel;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The service object the policy manager's ServiceHost serves (one instance for all calls): the rule manager it
    /// works through and the event system's subscribers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal partial class RulesService
    {
        private readonly RuleManager _ruleManager;

        private static event System.Action<string> _messageReceived;
        private static event System.Action<ServiceExecutionStatusInfo> _updateServiceStatus;
        private static readonly object _syncStateChanged = new object();

        internal RulesService(RuleManager ruleManager)
        {
            _ruleManager = ruleManager;
        }

        private void CheckInitialization()
        {
            if (_ruleManager == null)
                throw new FaultException("The service is not initialized.");
        }
    }
}
