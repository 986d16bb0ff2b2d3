/*
 * Groups four string constants naming service endpoints; being const, their values are compiled
 * into each caller.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Constants;

public static class ServiceEnpointId
{
	public const string MsGraphPS = "MsGraph";
	public const string Exo = "EXO";
	public const string AzureRM = "AzureRM";
	public const string MsGraphGuardian = "00000000-0000-0000-0000-000000000000";
}
