using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Requests;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    /// <summary>
    /// Cyverex.Graph.PowerShell Cmdlet utilities
    /// </summary>
    internal static class CmdletHelper
    {
        /// <summary>
        /// Get the object builder context
        /// </summary>
        /// <param name="cGraphContext">The cGraph context</param>
        /// <param name="endpoint">The endpoint to use</param>
        /// <returns>Instance of <see cref="ObjectBuilderContext"/></returns>
        internal static ObjectBuilderContext GetObjectBuilderContext(CGraphContext cGraphContext, Uri endpoint)
        {
            var schema = cGraphContext.GetSchema(endpoint);

            return new ObjectBuilderContext
            {
                GraphEndpoint = endpoint,
                Schema = schema,
                CGraphContext = cGraphContext
            };
        }

        /// <summary>
        /// Get the object type from a pipeline object
        /// </summary>
        /// <param name="inputObject">The pipeline object</param>
        /// <returns>Object type</returns>
        internal static string GetTypeFromInputObject(object inputObject)
        {
            // A null pipeline object means no type, not an error.
            if (inputObject == null)
            {
                return null;
            }

            // Handle PowerShell objects
            var baseObject = inputObject is PSObject pso ? pso.BaseObject : inputObject;

            // The object has be of type Resource
            if (baseObject is not Resource resource)
            {
                throw new NotSupportedException(Strings.PipelineObjectIsNotResourceError);
            }

            return resource.CGraphType;
        }

        /// <summary>
        /// Get the parent path from a pipeline object
        /// </summary>
        /// <param name="contextObject">The pipeline object</param>
        /// <param name="schema">The OData schema</param>
        /// <returns>Parent path</returns>
        internal static string GetParentFromInputObject(object contextObject, ODataSchema schema)
        {
            // A null context object yields no parent path, so callers treat it as a top-level
            // request.
            if (contextObject == null)
            {
                return null;
            }

            // Handle PowerShell objects
            var baseObject = contextObject is PSObject pso ? pso.BaseObject : contextObject;

            // The object has be of type Resource
            if (baseObject is not Resource resource)
            {
                throw new NotSupportedException(Strings.PipelineObjectIsNotResourceError);
            }

            return ResourcePathUtils.MakeResourcePath(schema, resource);
        }

        /// <summary>
        /// Invoke method wrapper
        /// </summary>
        /// <param name="target">The target object</param>
        /// <param name="method">The method name</param>
        /// <param name="parameters">The method parameters</param>
        /// <returns>The method call result</returns>
        internal static object InvokeMethod(Resource target, string method, Hashtable parameters)
        {
            // The method path is built from the target's own schema and endpoint, so the call goes
            // to the version the resource was read from, not the one chosen by -Beta.
            var parent = ResourcePathUtils.MakeResourceMethodPath(target.Schema, target, method);
            var invokeMethodparameters = new InvokeMethodRequestParameters
            {
                Method = method,
                Parent = parent,
                Parameters = parameters != null ? ToDictionary(parameters) : new Dictionary<string, object>()
            };

            // No timeout is given here, whatever the originating cmdlet used.
            var graphClient = target.CGraphContext.GraphConnection.GetClient(target.Endpoint, null);
            var objectBuilderContext = GetObjectBuilderContext(target.CGraphContext, target.Endpoint);

            // The result is lazy: the first page is requested only when enumerated, and each later
            // page follows the previous response's NextLink.
            return new GetGraphResourceEnumerable(() => ResourceRequestProcessor.CallMethodAsync(graphClient, objectBuilderContext, invokeMethodparameters), r => ResourceRequestProcessor.GetNextResourceAsync(graphClient, objectBuilderContext, invokeMethodparameters, r.NextLink));
        }

        /// <summary>
        /// Convert from Hashtable to Dictionary
        /// </summary>
        /// <param name="hashtable">Instance of <see cref="Hashtable"/></param>
        /// <returns>Instance of <see cref="IDictionary{TKey, TValue}"/> corresponding to the specified hashtable</returns>
        private static IDictionary<string, object> ToDictionary(Hashtable hashtable)
        {
            // Keys compare case-insensitively, so "Name" and "name" collapse to one entry, the
            // later one in enumeration order winning.
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in hashtable)
            {
                // Non-string keys are dropped silently; nested hashtables are converted
                // recursively, but hashtables inside arrays are left as they are.
                if (entry.Key is string)
                {
                    dict[(string)entry.Key] = entry.Value is Hashtable ? ToDictionary((Hashtable)entry.Value) : entry.Value;
                }
            }

            return dict;
        }
    }
}
