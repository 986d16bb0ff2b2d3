using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Linq;
using System.ServiceModel;
using Cyverex.Api.Core.Communication;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Telemetry;

namespace Cyverex.PolicyManager
{
    public partial class PolicyManagerWindowsService
    {
        private RuleManager _ruleManager;
        private ServiceHost _serviceHost;

        /// <summary>"PSSession &lt;id&gt; &lt;log&gt;": a rule execution session worker, started by SessionsManager.</summary>
        static partial void RunSession(string[] args, ref bool handled)
        {
            if (args.Length > 0 && args[0] == "PSSession")
            {
                new PSSessionModule().Exec(args);
                handled = true;
            }
        }

        /// <summary>
        /// Opens the configuration database, builds the rule manager and serves RulesService's contracts on the
        /// named pipe and on TCP (ServiceTcpPort, 7800 by default), the addresses BindingFactory gives the clients.
        /// Each call is checked by AccessCheck: AuthorizationPolicy turns the caller (its Windows identity, or the
        /// portal's and the API's delegation header) into its roles' access list, AuthorizationManager admits the
        /// operations that list allows, and the operations read the list from the call's security context.
        /// </summary>
        partial void StartServices(string[] args)
        {
            var dbManager = DbManager.GetDbManager();
            _ruleManager = new RuleManager(dbManager, PolicyPlanner.Instance, new PublicApiManager(), new TelemetryManager(false));

            var port = CommunicationHelper.GetServiceTcpPort();
            var pipeBinding = BindingFactory.GetBinding(EndpointType.NetPipe);
            var pipeAddress = BindingFactory.GetEndpointAddress(EndpointType.NetPipe, "localhost", port).Uri;
            var tcpBinding = BindingFactory.GetBinding(EndpointType.NetTcp);
            var tcpAddress = BindingFactory.GetEndpointAddress(EndpointType.NetTcp, "localhost", port).Uri;

            _serviceHost = new ServiceHost(new RulesService(_ruleManager));
            _serviceHost.Authorization.ServiceAuthorizationManager = new AuthorizationManager(_ruleManager);
            _serviceHost.Authorization.ExternalAuthorizationPolicies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[] { new AuthorizationPolicy(_ruleManager) });
            var contracts = typeof(RulesService).GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), false));
            foreach (var contract in contracts)
            {
                _serviceHost.AddServiceEndpoint(contract, pipeBinding, pipeAddress);
                _serviceHost.AddServiceEndpoint(contract, tcpBinding, tcpAddress);
            }
            _serviceHost.Open();
            GetLog().Info("RulesService serves on port {0} and the named pipe", port);
        }

        partial void StopServices()
        {
            RulesService.NotifyServiceStop();
            _serviceHost?.Close();
            _ruleManager?.Dispose();
        }
    }
}
