/*
 * Holds a shared delete request body whose "$id" entry binds to the full object path.
 */
using Cyverex.ServiceManager.JsonScheme.Paths;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Helpers
{
	public static class WellknownBodies
	{
		public static readonly Dictionary<string, object?> DeleteBody = new()
		{
			{ "$id", BindablePaths.FullObjectPath }
		};
	}
}
