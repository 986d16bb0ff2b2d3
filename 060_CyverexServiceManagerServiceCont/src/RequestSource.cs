using System;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Defines request source.
	/// </summary>
	[Flags]
	public enum RequestSource
	{
		/// <summary>
		/// Flags: a request may come from several sources at once, such as External | Admin.
		/// </summary>
		None = 0,
		External = 1,
		Internal = 2,
		Admin = 4,
		// A request of the synchronisation's resync probe; the request factory runs it in the resync probe flow.
		SyncResync = 8
	}
}
