using System.Collections.Generic;
using System.ServiceModel;
using Cyverex.PolicyManager.Common.WcfModels;

namespace Cyverex.PolicyManager.Common.Interfaces
{
    /// <summary>
    /// Service contract.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IConfigurationManager))]
    public interface IConfigurationManager
    {
        /// <summary>
        /// Get configuration item.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [OperationContract]
        ConfigurationItem GetConfiguration(string id);

        /// <summary>
        /// Save configuration.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        [OperationContract]
        bool SaveConfiguration(ConfigurationItem item);
        
        /// <summary>
        /// Get configuration Items.
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        [OperationContract]
        IEnumerable<ConfigurationItem> GetConfigurationItems(string[] ids);
        
        /// <summary>
        /// Save configuration Items.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        [OperationContract]
        bool SaveConfigurationItems(IEnumerable<ConfigurationItem> items);
    }
}
