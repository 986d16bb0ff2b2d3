using Cyverex.Graph.Client.OData;
using System;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
	/// <summary>
	/// Determines allowed values for property types built by object builders.
	/// </summary>
	internal interface IPropertyBuildPolicy
	{
		bool IsSupportedSourceType(Type type);
		bool AllowNullValues { get; }
	}
}
