/*
 * Marks one kind of shell-open failure by its type alone, passing everything to ShellOpenException
 * unchanged.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class DefaultAuthIpAddressException : ShellOpenException
	{
		public DefaultAuthIpAddressException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(message, category, reason, inner, nativeCode)
		{
		}
	}
}
