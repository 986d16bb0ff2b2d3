using Cyverex.Graph.PowerShell.Schema;
using Microsoft.OData.Edm;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using System.Management.Automation;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Client.Extensions;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
	/// <summary>
	/// Query parameters that all Microsoft Graph GET Cmdlets share.
	/// </summary>
	public abstract class GetCGraphCmdlet : CGraphBatchAwareCmdlet
	{
		/// <summary>
		/// Filter in Microsoft Graph OData form.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string ODataFilter { get; set; }

		/// <summary>
		/// Filter in PowerShell Where-like syntax form.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string Filter { get; set; }

		/// <summary>
		/// Selects which properties to display for all results.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		[Alias("Select")]
		public string[] Properties { get; set; }

		/// <summary>
		/// Makes the Cmdlet count the number of items queried, does not output objects.
		/// </summary>
		[Parameter(Mandatory = false)]
		public SwitchParameter Count { get; set; }

		/// <summary>
		/// Number of results to skip from the beginning.
		/// </summary>
		[Parameter(Mandatory = false)]
		public int Skip { get; set; }

		/// <summary>
		/// Maximum amount of results per page. 
		/// </summary>
		[Parameter(Mandatory = false)]
		public int Top { get; set; }

		/// <summary>
		/// Specifies the properties to expand. 
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string[] Expand { get; set; }

		/// <summary>
		/// Requests all of a property's values.
		/// </summary>
		[Parameter(Mandatory = false)]
		public SwitchParameter All { get; set; }

		/// <summary>
		/// Maximum number of results to return.
		/// </summary>
		[Parameter(Mandatory = false)]
		public int MaxResults { get; set; }

		/// <summary>
		/// Toggles returning deleted objects, e.g. to LIST deleted users, groups, email, etc. 
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = "Common")]
		public SwitchParameter DeletedItems { get; set; }
	}
}
