/*
 * OData defaults: a page size of 300 and a maximum read message size of 100 × 1024 × 1024 =
 * 104,857,600.
 */
namespace Cyverex.ServiceManager.Service.Contracts.Settings
{
	public sealed class ODataSettings
	{
		public int DefaultPageSize { get; set; } = 300;
		public long DefaultMaxReadMessageSize { get; set; } = 100 * 1024 * 1024;
	}
}
