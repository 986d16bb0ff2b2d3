using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.PowerShell.Connections;
using Cyverex.Graph.PowerShell.Model;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
	/// <summary>
	/// PS Commandlet to disconnect from the Microsoft Graph
	/// </summary>
	[Cmdlet(VerbsCommunications.Disconnect, "CGraph", SupportsShouldProcess = true)]
	public sealed class DisconnectCGraph : CGraphCmdlet
	{
		/// <summary>
		/// Existing connection instance to remove.
		/// </summary>
		[Parameter(Mandatory = false, HelpMessageResourceId = "CmdletParameterHelpMessage_Connection")]
		[ValidateNotNull]
		public Session Connection { get; set; }

		/// <inheritdoc />
		protected override void ProcessRecord()
		{
			if (!ShouldProcess("CGraph", "Disconnect"))
			{
				return;
			}

			//
			// Clear StringPool to prevent string duplication

			StringPool.Default.Clear();

			//
			// Use the given connection's context, or fall back to CGraphContext.Current

			CGraphContext disConnectingContext = Connection?.CGraphContext ?? CGraphContext.Current;

			// With no Connection given, the current context is the one cleared, so the session
			// used by later commands ends.
			try
			{
				//
				// Clear the context's cached connection object

				disConnectingContext.Clear();
			}
			catch (Exception ex)
			{
				// Clearing again after a failed Clear is a second attempt, and the error is still
				// rethrown after it is written.
				disConnectingContext?.Clear();

				WriteError(new ErrorRecord(ex, "Disconnect-CGraph", ErrorCategory.AuthenticationError, null));
				throw;
			}
		}
	}
}
