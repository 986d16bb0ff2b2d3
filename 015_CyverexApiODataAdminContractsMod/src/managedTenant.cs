/*
 * An entity for a managed tenant: domain name, default location, Azure environment name, and
 * SharePoint and Teams switches.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class managedTenant : entity
    {
        public string DomainName { get; set; }
        public string DefaultLocation { get; set; }
        public string AzureEnvironment { get; set; }
        public bool SharePointEnabled { get; set; }
        public bool TeamsEnabled { get; set; }
    }
}
