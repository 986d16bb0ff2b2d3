/*
 * Two tenant feature flags; as struct fields, both default to false.
 */
namespace Cyverex.ServiceManager.Office365.Contracts;

public struct TenantFeatures
{
	public bool aadPremium;
	public bool aadPremiumP2;
}
