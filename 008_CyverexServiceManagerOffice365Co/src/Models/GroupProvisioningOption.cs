/*
 * Holds one string constant naming a group provisioning option.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public static class GroupProvisioningOption
{
	public const string Team = "Team";
}
