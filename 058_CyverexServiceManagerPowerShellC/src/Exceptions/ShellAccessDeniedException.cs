/*
 * A shell-open failure told apart by type alone, with status, category and reason set by the base.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class ShellAccessDeniedException : ShellOpenException
	{
		public ShellAccessDeniedException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(message, category, reason, inner, nativeCode)
		{
		}
	}
}
