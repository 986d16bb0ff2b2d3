/*
 * Lists access modes for a recovery site, with noAccess as zero.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public enum azureRecoverySiteAccess
    {
        noAccess = 0x00, 
        azureBastion = 0x01, 
        publicIpAddresses = 0x02
    }
}
