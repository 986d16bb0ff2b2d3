namespace Cyverex.Graph.PowerShell.Cmdlets
{
	public enum AuthType
	{
		Windows,
		Office365
	}

	public enum OidcAuthType
	{
		Password,
		Windows,
		EntraId,
		Okta,
		PingFederate
	}
}
