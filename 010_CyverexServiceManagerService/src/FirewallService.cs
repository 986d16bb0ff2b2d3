/*
 * Ensures an enabled inbound firewall rule exists for a port by running PowerShell in a session
 * from the injected factory. CreateRuleAsync looks for a matching rule and creates one only when
 * none is found. InitializeAsync applies this to port 443, with the rule name taken from the
 * resources.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service
{
    public partial class FirewallService : IFirewallService, IInitializationTask
    {
        private readonly ILog _logger;
        private readonly IShellSessionFactory _sessionFactory;

        public FirewallService(ILog logger, IShellSessionFactory sessionFactory)
        {
            _logger = logger;
            _sessionFactory = sessionFactory;
        }

        /// <summary>
        /// Returns true whenever it completes, because an existing or newly created rule both set
        /// the flag; PowerShell errors are rethrown rather than returned as false.
        /// </summary>
        public async Task<bool> CreateRuleAsync(string name, int port)
        {
            using (var scope = await _sessionFactory.CreateAsync())
            {
                // Defines the two helper functions in this session so the pipe commands below, run
                // in the same scope, can call them by name.
                scope.InvokeScript(@"
                function Get-FirewallInboundPortRules([int]$port){
                    Get-NetFirewallPortFilter | ? { $_.LocalPort -contains $port }  | Get-NetFirewallRule | ? {  $_.Direction -eq 'Inbound' -and $_.Enabled -eq 'True'}
                }

                function New-GuardianFirewallRule($name,[int]$port){
                    New-NetFirewallRule -Name $name -DisplayName $name -Direction Inbound -LocalPort $port -Protocol Tcp -Action Allow -Confirm:$false
                }
            ");

                // Any enabled inbound rule whose port filter lists the port counts, whatever its
                // protocol or action, and it stops a new rule from being created.
                var result = scope.TryInvokePipeCommand("Get-FirewallInboundPortRules", new Dictionary<string, object>()
                                                                                        {
                                                                                            { "port", port }
                                                                                        });
                if (result.Error != null) { throw result.Error; }

                var ruleExists = result.Objects.Any();

                foreach(var ruleObject in result.Objects)
                {
                    _logger.Info($"Existing Firewall Rule: '{ruleObject.GetValue("DisplayName")}'; Direction:{ruleObject.GetValue("Direction")}; Enabled:{ruleObject.GetValue("Enabled")}");
                }

                if (!ruleExists)
                {
                    _logger.Info("Creating Firewall Rule: " + name);

                    // The new rule allows inbound TCP on the port and uses name as both its name
                    // and its display name.
                    result = scope.TryInvokePipeCommand("New-GuardianFirewallRule", new Dictionary<string, object>()
                                                                           {
                                                                               { "name", name },
                                                                               { "port", port }
                                                                           });
                    if (result.Error != null) { throw result.Error; }

                    ruleExists = true;
                }

                return ruleExists;
            }
        }

        public async Task InitializeAsync()
        {
            await CreateRuleAsync(Messages.Firewall_HttpsRule, 443);
        }
    }
}
