namespace Cyverex.Graph.PowerShell.Requests
{
	internal static class MaxResultValues
	{
		public const long All = -1;
		public const long FirstPage = -2;
	}
}
