namespace Cyverex.Graph.PowerShell
{
	internal static class VerbsCGraph
	{
		public const string Connect = "Connect";
		public const string Disconnect = "Disconnect";
		public const string Submit = "Submit";
	}

	internal static class NounsCGraph
	{
		public const string CGraph = "CGraph";
		public const string CGraphAdminService = "CGraphAdminService";
		public const string CGraphBatchOperation = "CGraphBatchOperation";
		public const string CGraphResource = "CGraphResource";
	}

	internal static class ParameterSetNames
	{
		public const string Common = "Common";
		public const string OData = "OData";
	}
}
