/*
 * Supplies the base URI of the admin portal as a string.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public interface IAdminPortalSettings
	{
		string GetBasePortalUri();
    }
}
