/*
 * Holds an instance id and a host name.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class commonDetails
    {
        public string InstanceId { get; set; }
        public string HostName { get; set; }
    }
}
