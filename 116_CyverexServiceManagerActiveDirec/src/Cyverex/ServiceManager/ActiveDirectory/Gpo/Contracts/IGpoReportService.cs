using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts
{
    /// <summary>
    /// Reads policy settings, links, WMI filters and security descriptors, and converts the model's
    /// link and filter values back to their native string form.
    /// </summary>
    public interface IGpoReportService
    {
        /// <summary>
        /// Gets all gpo settings.
        /// </summary>
        /// <param name="dcDnsName">Domain controller DNS name to query for GPO settings.</param>
        /// <param name="originatingSourceDcDnsName">Originating source DC name where the SysVol is synced from.</param>
        /// <param name="versionNumber">GPO version.</param>
        /// <param name="domainDistinguishedName">Domain distinguished name.</param>
        /// <param name="domainId">Domain identifier.</param>
        /// <param name="gpoGuid">GPO identifier.</param>
        /// <param name="creds">GPO creds for grs.</param>
        /// <param name="errors">Any errors to log.</param>
        /// <returns>GPO settings.</returns>
        IEnumerable<gpoPolicySetting> GetGpoSettings(string dcDnsName, string originatingSourceDcDnsName, int versionNumber, string domainDistinguishedName, string domainId, string gpoGuid, passwordCredential creds, string localPath, string domainSID, out string[] errors);
        
        /// <summary>
        /// An asychronous version to get the GPO settings.
        /// </summary>
        /// <param name="domainId">The domain identifier.</param>
        /// <param name="gpoGuid">The GPO unique identifier.</param>
        /// <param name="versionNumber">The GPO version.</param>
        /// <param name="originatingSource">The name of the DC where the SysVol is synced from.</param>
        /// <param name="errors">Output.</param>
        /// <returns>GPO settings.</returns>
        Task<IEnumerable<gpoPolicySetting>> GetGpoSettingsAsync(string domainId, string gpoGuid, int versionNumber, string originatingSource, List<string> errors);

        /// <summary>
        /// Async version to get the gpo security descriptor.
        /// </summary>
        /// <param name="domainId">The domain identifier.</param>
        /// <param name="gpoGuid">The GPO unique identifier.</param>
        /// <param name="originatingSource">The name of the DC where the SysVol is synced from.</param>
        /// <returns>Encoded security descriptor.</returns>
        Task<byte[]> GetGpoSecurityDescriptorAsync(string domainId, string gpoGuid, string originatingSource);

        /// <summary>
        /// Gets the known extension names on a GPC.
        /// </summary>
        /// <param name="guids">Original extension string.</param>
        /// <returns>A collection of extension guids.</returns>
        IEnumerable<string> GetGPOExtensionNames(string guids);

        /// <summary>
        /// Gets a gpo extension guids.
        /// </summary>
        /// <param name="value">GPO extension value.</param>
        /// <returns>Extension guids.</returns>
        IEnumerable<string> GetGPOExtensionGuids(string value);

        /// <summary>
        /// Asynchronous analyzer to get the gpo gpLinks
        /// </summary>
        /// <param name="gpLink">GPO gpLink.</param>
        /// <param name="domainId">The domain identifier.</param>
        /// <returns>GPO links.</returns>
        Task<IEnumerable<gpoLink>> GetGpoLinksAsync(string gpLink, string domainId);

        /// <summary>
        /// Converts the system link into the link used by the native libraries.
        /// </summary>
        /// <param name="gpoLinks">The gpo links.</param>
        /// <returns>Native link value.</returns>
        Task<string> GetNativeGpoLinksAsync(IEnumerable<gpoLink> gpoLinks);

        /// <summary>
        /// Synchronous operation to get the WMI filters.
        /// </summary>
        /// <param name="wmiFilter">WMI filter value.</param>
        /// <returns>WMI filters.</returns>
        IEnumerable<gpoWmiQuery> GetWmiFilters(string wmiFilter);

        /// <summary>
        /// Converts the system wmi into the link used by the native libraries.
        /// </summary>
        /// <param name="queries">Queries</param>
        /// <returns>Native link value.</returns>
        string GetNativeWmiFilters(IEnumerable<gpoWmiQuery> queries);
        
        /// <summary>
        /// Asynchronous operation to resolve the WQLFilter distinguished name link.
        /// </summary>
        /// <param name="gPCWQLFilter">WQLFilter distinguished name.</param>
        /// <param name="domainId">The domain identifier.</param>
        /// <returns>LinkName value.</returns>
        Task<softLink> GetWQLFilterLinkAsync(string gPCWQLFilter, string domainId);

        /// <summary>
        /// Gets the extension files available.
        /// </summary>
        /// <param name="extensions">Supported extensions.</param>
        /// <returns>File names.</returns>
        IEnumerable<string> GetExtensionFiles(params string[] extensions);
    }
}
