/*
 * Forwards every argument to ShellOpenException, so it carries a 503 status with the given
 * category.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class NamedNotResolvedShellException : ShellOpenException
	{
		public NamedNotResolvedShellException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(message, category, reason, inner, nativeCode)
		{
		}
	}
}
