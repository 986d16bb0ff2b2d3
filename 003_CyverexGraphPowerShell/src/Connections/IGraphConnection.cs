using Cyverex.Graph.Client.Requests;
using System;

namespace Cyverex.Graph.PowerShell.Connections
{
	internal interface IGraphConnection
	{
		string Tenant { get; }
		string User { get; }
		string[] Scope { get; }
		GraphClient GetClient(Uri endpoint, int? timeoutSec = null);
	}
}
