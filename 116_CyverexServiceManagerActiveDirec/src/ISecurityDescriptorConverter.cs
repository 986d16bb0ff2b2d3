using System.Security.AccessControl;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Convert object NT security descriptor syntax to symbols.
    /// </summary>
    public interface ISecurityDescriptorConverter
    {
        /// <summary>
        /// Convert a Windows NT 5.0 Self-relative Security Descriptor to a readable format.
        /// </summary>
        /// <param name="domainId">Domain id.</param>
        /// <param name="ntSd">NT 5.0 binary security descriptor in the object hex.</param>
        /// <returns>Self-relative Security Descriptor.</returns>
        Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, byte[] ntSd);

        /// <summary>
        /// Convert a SDDL security descriptor to a readable format.
        /// </summary>
        /// <param name="domainId">Domain id.</param>
        /// <param name="sddlForm">Security descriptor in security descriptor definition language format.</param>
        /// <returns>Self-relative Security Descriptor.</returns>
        Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, string sddlForm);

        /// <summary>
        /// Convert a dot net security descriptor instance to a readable format.
        /// </summary>
        /// <param name="domainId">Domain id.</param>
        /// <param name="rawSd">Object sd.</param>
        /// <returns>Self-relative Security Descriptor.</returns>
        Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, RawSecurityDescriptor rawSd);

        /// <summary>
        /// Get a <see cref="securityPrincipal"/> from sid.
        /// </summary>
        /// <param name="sddlSid">Security Identifier.</param>
        /// <param name="domainId">Domain id.</param>
        /// <returns>Security principal or generic.</returns>
        Task<securityPrincipal> ConvertToSecurityPrincipalAsync(string sddlSid, string domainId);

        /// <summary>
        /// Update current security descriptor.
        /// </summary>
        /// <param name="currentNTSD">Current NT security descriptor.</param>
        /// <param name="owner">Security principal.</param>
        /// <param name="dacl">Discretionary access control list.</param>
        /// <param name="sacl">System access control list.</param>
        /// <param name="group">Security principal.</param>
        /// <returns>Updated NT security descriptor.</returns>
        byte[] UpdateSecurityDescriptor(byte[] currentNTSD, GraphObject? owner, GraphObject[]? dacl, GraphObject[]? sacl, GraphObject? group);
    }
}
