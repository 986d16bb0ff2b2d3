/*
 * Wraps a result in a PSObject. When the result is a Resource with a schema, each function
 * operation of its CGraphType is attached as a PowerShell method, named with its first letter in
 * upper case.
 */
using System;
using System.Management.Automation;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Model;

namespace Cyverex.Graph.PowerShell.Requests
{
    internal static class ResourceProcessingHelper
    {
        internal static object PostProcess(object resultObject)
        {
            var pso = new PSObject(resultObject);

            Resource resource = resultObject as Resource;
            if (resource != null && resource.Schema != null)
            {
                foreach (var operation in resource.Schema.GetOperationsByType(resource.CGraphType, ODataOperationFlags.Function, false))
                {
                    CodeGenerationHelper.AddMethod(GetMethodDisplayName(operation.Name), operation, pso);
                }
            }

            return pso;
        }

        private static string GetMethodDisplayName(string name)
        {
            // For example, "delta" becomes "Delta". Null, empty and already capitalized names are
            // returned unchanged.
            if (!string.IsNullOrEmpty(name) && !char.IsUpper(name[0]))
            {
                return char.ToUpper(name[0]) + name.Substring(1);
            }

            return name;
        }
    }
}
