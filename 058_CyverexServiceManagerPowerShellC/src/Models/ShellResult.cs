/*
 * Outcome of a Try call, holding the returned objects and any ShellException.
 */
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;

namespace Cyverex.ServiceManager.PowerShell.Contracts.Models
{
	public sealed class ShellResult
	{
		public IEnumerable<IShellObject> Objects { get; set; }

		public ShellException Error { get; set; }
	}
}
