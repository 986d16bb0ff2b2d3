using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// Operations for managing license state in Cyverex.
    /// </summary>
    public interface ILicensingService
    {
        /// <summary>
        /// Imports license from UTF8 encoded string.
        /// </summary>
        /// <param name="licenseData">License data contents.</param>
        /// <returns>Imported subscription if successful, otherwise exception is thrown.</returns>
        Task<subscription> ImportAsync(string licenseData);
        /// <summary>
        /// Decodes UTF8 encoded license string data.
        /// </summary>
        Task<subscription> DecodeAsync(string licenseData);
        /// <summary>
        /// Activates product from code.
        /// </summary>
        /// <param name="code">Activation code.</param>
        Task ActivateAsync(string code);
        /// <summary>
        /// Start trial.
        /// </summary>
        /// <param name="email">Email address to notify about trial expiration.</param>
        /// <param name="company">Contact's company name these information are used by our support team.</param>
        /// <returns>None.</returns>
        Task StartTrialAsync(string email, string company);
        /// <summary>
        /// Promote currently used trial to commercial license. The product ID
        /// will change to the commercial license types product ID.
        /// </summary>
        /// <returns>None.</returns>
        Task PromoteTrialAsync();
        /// <summary>
        /// Start freeware license.
        /// </summary>
        /// <param name="email">Email address to notify about license expiration.</param>
        /// <param name="company">Contact's company name these information are used by our support team.</param>
        /// <returns>None.</returns>
        Task StartFreewareAsync(string email, string company);
        /// <summary>
        /// Switches to freeware license. This is used eg. after trial expires.
        /// </summary>
        /// <returns>None.</returns>
        Task SwitchToFreewareAsync();
        /// <summary>
        /// Checks email for license.
        /// </summary>
        /// <param name="email">Email to check.</param>
        /// <returns>None. If service is not unavailable an exception is thrown.</returns>
        Task CheckEmailAsync(string email);
        
        /// <summary>
        /// triggers update lead data
        /// </summary>
        Task UpdateLeadAsync();
        
        /// <summary>
        /// Increases a usage counter in license portal
        /// and returns the current consumption.
        /// </summary>
        /// <returns>counter consumption object</returns>
        Task<GraphObject> GetCounterAsync();
        /// <summary>
        /// Determines state of the product authorization. If not activated
        /// properly it is preactivation state. Product may still be usable
        /// during that state. 
        /// </summary>
        /// <returns>Product license info.</returns>
        Task<ProductLicenseInfo> GetProductStateAsync();
        /// <summary>
        /// Updates the trial state.
        /// </summary>
        /// <returns>None.</returns>
        Task UpdateTrialAsync();
    }
}
