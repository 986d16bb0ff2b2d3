/*
 * A command name with its parameters, which start as an empty dictionary.
 */
using System.Collections;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public class PipelineCommand
	{
		public string Command { get; set; }

		public IDictionary Parameters { get; set; } = new Dictionary<string, object>();
	}
}
