using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Requests;
using Cyverex.Graph.PowerShell.Schema;
using System;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Parameters
{
	[Flags]
	internal enum CGraphDynamicParameterFalgs
	{
		ResourceType = 1,
		Property = 2,
		All = ushort.MaxValue
	}
}
