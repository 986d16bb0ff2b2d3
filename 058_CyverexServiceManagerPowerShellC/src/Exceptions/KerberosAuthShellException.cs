/*
 * Adds no state, so callers distinguish this shell-open failure only through its type.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class KerberosAuthShellException : ShellOpenException
	{
		public KerberosAuthShellException(string message, string category, string reason, Exception inner, int nativeCode)
			: base(message, category, reason, inner, nativeCode)
		{
		}
	}
}
