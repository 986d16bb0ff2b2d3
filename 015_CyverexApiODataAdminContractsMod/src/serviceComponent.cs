/*
 * A named component with its version string, listed in serviceDetails.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class serviceComponent
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
