/*
 * Contract for deriving a resource group name from a target name.
 */
namespace Cyverex.ServiceManager.Cloud
{
    public interface ICloudResourceNameGenerator
    {
        string GenerateResourceGroupName(string targetName);
    }
}
