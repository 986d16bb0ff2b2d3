using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Requests;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cyverex.Graph.Client.Requests;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
	internal interface IResultBuilder
	{
		GetResourceResult BuildClrResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphPrimitiveContent graphContent);
		GetResourceResult BuildResourceResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent graphContent);
		GetResourceResult BuildMethodResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent graphContent);
		Dictionary<string, object?> BuildDataToSend(ObjectBuilderContext context, ODataUrl oDataUrl, IDictionary<string, object?> objectAttributes);
	}
}
