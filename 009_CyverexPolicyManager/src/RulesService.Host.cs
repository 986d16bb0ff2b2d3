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

        // set once the host has built the service on its rule manager; AuthorizationPolicy checks it before each call
        private static volatile bool _initialized;

        internal RulesService(RuleManager ruleManager)
        {
            _ruleManager = ruleManager;
            _initialized = ruleManager != null;
        }

        internal static void CheckInitialization()
        {
            if (!_initialized)
                throw new FaultException("The service is not initialized.");
        }
    }
}
