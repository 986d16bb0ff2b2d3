/*
 * A shell failure whose status is always 503 Service Unavailable, with category, reason and native
 * code supplied by the caller.
 */
using System.Net;

namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class ShellOpenException : ShellException
	{
		public ShellOpenException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(HttpStatusCode.ServiceUnavailable, message, category, reason, inner, nativeCode)
		{
		}
	}
}
