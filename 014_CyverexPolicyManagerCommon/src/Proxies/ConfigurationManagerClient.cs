/*
 * WCF client proxy for the configuration manager service. Each interface method passes its
 * arguments straight to the channel that ClientBase creates, so results and faults come from the
 * service unchanged. The constructors choose the endpoint from configuration, from an explicit
 * binding and address, or from BindingFactory given an endpoint type, server, port and security
 * flag.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Common.WcfModels;

namespace Cyverex.PolicyManager.Common.Proxies
{
    public class ConfigurationManagerClient : ClientBase<IConfigurationManager>, IConfigurationManager, IAdminPrincipalClient
    {
        /// <summary>
        /// Uses the endpoint configured for IConfigurationManager, as ClientBase does when given no
        /// arguments.
        /// </summary>
        public ConfigurationManagerClient()
        {
        }

        public ConfigurationManagerClient(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public ConfigurationManagerClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ConfigurationManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ConfigurationManagerClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// The binding and the address are both built from the same type and isSecure, so the two
        /// agree on the transport.
        /// </summary>
        public ConfigurationManagerClient(EndpointType type, string server, int port, bool isSecure = false)
            : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure))
        {
        }

        /// <summary>
        /// Only stored on the client object; none of the forwarding methods in this class read it.
        /// </summary>
        public AdminPrincipal AdminPrincipal { get; set; }

        public ConfigurationItem GetConfiguration(string id)
        {
            return Channel.GetConfiguration(id);
        }

        public IEnumerable<ConfigurationItem> GetConfigurationItems(string[] ids)
        {
            return Channel.GetConfigurationItems(ids);
        }

        public bool SaveConfiguration(ConfigurationItem item)
        {
            return Channel.SaveConfiguration(item);
        }

        public bool SaveConfigurationItems(IEnumerable<ConfigurationItem> items)
        {
            return Channel.SaveConfigurationItems(items);
        }
    }
}
