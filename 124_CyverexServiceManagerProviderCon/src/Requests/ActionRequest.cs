/*
 * Models one OData action or function call. The constructor takes the operation name from the
 * path's last literal and resolves the EDM operation from the last path segment. It uses the
 * caller's parameter dictionary or builds one from constant values in the parsed URI. The typed
 * accessors read parameters back, and processors publish output with SetResult into the
 * ActionResponse created here.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class ActionRequest : Request
    {
        /// <summary>
        /// The main constructor for action request
        /// </summary>
        /// <param name="parameters">parameters needed for processing and value of this lists can be overriden by request processor 
        /// by seting new valus. This allows to change parameters by processors before sending them back as result of operation.</param>
        /// <param name="path">Path instance</param>
        /// <param name="options">custom query options if required, othewizer null</param>
        public ActionRequest(IDictionary<string, object> parameters, IRequestPath path, IQueryOptions options = null) : base(path)
        {
            // Removes the "cyverex.graph" prefix and the separator character after it, so a
            // literal such as "cyverex.graph.Reset" becomes "Reset".
            Action = path.LastLiteral;
            if (Action.StartsWith("cyverex.graph"))
            {
                Action = Action.Substring("cyverex.graph".Length + 1);
            }

            OperationSegment operationSegment = path.LastSegment as OperationSegment;
            // When several overloads are bound, only the first is kept; this is null when the last
            // segment is not an OperationSegment, so every derived property below falls back to
            // false or null.
            Operation = operationSegment?.Operations.FirstOrDefault();
            // If parameters is null and the segment carries no parameters, Parameters stays null,
            // which both accessors tolerate.
            if (parameters == null)
            {
                if (operationSegment?.Parameters != null)
                {
                    // Case-insensitive keys mean GetParameter("Count") finds a parameter written
                    // as "count" in the URI.
                    Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var parameter in operationSegment.Parameters)
                    {
                        if (parameter.Value is SingleValueNode valueNode)
                        {
                            // Only values that reduce to a ConstantNode are stored; any other
                            // parameter node is left out, so its key is absent rather than null.
                            if (valueNode.SkipConvertNodes() is ConstantNode constant)
                            {
                                object conval = constant.Value;
                                if (conval is ODataCollectionValue collection)
                                {
                                    // Collections become object arrays so GetCollectionParameter
                                    // can filter them through its IList branch.
                                    Parameters[parameter.Name] = collection.Items.ToArray();
                                }
                                else
                                {
                                    Parameters[parameter.Name] = conval;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Parameters = parameters;
            }
            QueryOptions = options;
            // False when there is no operation, so a missing segment reads as an action.
            IsFunction = operationSegment?.Operations.FirstOrDefault()?.SchemaElementKind == EdmSchemaElementKind.Function;
            Response = new ActionResponse();
        }

        /// <summary>
        /// True only for a return type such as Collection(Entity); a collection of primitives or
        /// complex values gives false.
        /// </summary>
        public bool IsEntityCollection => (Operation?.ReturnType?.IsCollection() == true) && Operation.ReturnType.AsCollection().ElementType().IsEntity();
        public bool IsEntity => Operation?.ReturnType?.IsEntity() == true;
        public bool IsComplexType => Operation?.ReturnType?.IsComplex() == true;

        public IEdmType ReturnType
        {
            get
            {
                IEdmOperation operation = Operation;
                if (operation == null)
                {
                    return null;
                }

                IEdmTypeReference returnType = operation.ReturnType;
                if (returnType == null)
                {
                    return null;
                }

                // AsElementType unwraps a collection, so Collection(Customer) yields the Customer
                // type rather than the collection type.
                return returnType.Definition.AsElementType();
            }
        }

        public IEdmOperation Operation { get; }
        public IQueryOptions QueryOptions { get; }
        public string Action { get; }
        public bool IsFunction { get; }
        public IDictionary<string, object> Parameters { get; }

        public T GetParameter<T>(string name, T defaultValue = default)
        {
            object value = null;
            // TryGetValue leaves value filled even when the type test fails, which is what lets
            // the enum branch below parse a stored string such as "Active" into an enum T.
            if (Parameters != null && Parameters.TryGetValue(name, out value) && value != null && typeof(T).IsAssignableFrom(value.GetType()))
            {
                return (T)value;
            }
            else if (typeof(T).IsEnum && value is string stringValue && Enum.TryParse(typeof(T), stringValue, out value))
            {
                return (T)value;
            }
            return defaultValue;
        }

        public IEnumerable<T> GetCollectionParameter<T>(string name, IEnumerable<T> defaultValue = null)
        {
            if (Parameters != null && Parameters.TryGetValue(name, out object value) && value != null)
            {
                // An object array from the URI is not an IEnumerable of int, so it falls to the
                // IList branch, where OfType silently drops items that are not T.
                if (typeof(IEnumerable<T>).IsAssignableFrom(value.GetType()))
                {
                    return (IEnumerable<T>)value;
                }
                else if (value is System.Collections.IList list)
                {
                    return list.OfType<T>();
                }
            }
            return defaultValue;
        }

        public override RequestType Type => RequestType.Action;

        public void SetResult(object result)
        {
            // Each call replaces any earlier result on the same response.
            GetResponse().Result = result;
        }

        public ActionResponse GetResponse()
        {
            return GetResponse<ActionResponse>();
        }
    }

    public class ActionResponse : Response
    {
        public override RequestType Type => RequestType.Action;
        public object Result { get; set; }
    }
}
