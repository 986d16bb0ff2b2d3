/*
 * Holds route names and app-relative paths for the controllers. MakeRoot prefixes "~/", giving
 * "~/admin" and "~/graph".
 */
namespace Cyverex.ServiceManager.UIScheme.Api
{
	public sealed class RootPaths
	{
		public const string Admin = "admin";
		public const string Graph = "graph";
		public const string SiteRoot = "~/";
		public const string IndexHtml = "index.html";

		public static string AdminRoot => MakeRoot(Admin);
		public static string GraphRoot => MakeRoot(Graph);

		private static string MakeRoot(string root)
		{
			return SiteRoot + root;
		}
	}
}
