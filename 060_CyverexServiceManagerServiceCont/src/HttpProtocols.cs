using System;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Flags values; Http1AndHttp2 equals Http1 | Http2, so test bits rather than equality.
	/// </summary>
	[Flags]
	public enum HttpProtocols
	{
		//
		// Summary:
		//     No protocols enabled.
		None = 0,
		//
		// Summary:
		//     HTTP/1.x enabled.
		Http1 = 1,
		//
		// Summary:
		//     HTTP/2 enabled.
		Http2 = 2,
		//
		// Summary:
		//     HTTP/1.x and HTTP/2 enabled.
		Http1AndHttp2 = 3
	}
}
