/*
 * Forwards all arguments to ShellOpenException, so catch blocks can tell this failure apart by its
 * type.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class DestinationUnreachableException : ShellOpenException
	{
		public DestinationUnreachableException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(message, category, reason, inner, nativeCode)
		{
		}
	}
}
