using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Parameters;
using Cyverex.Graph.PowerShell.Requests;
using Cyverex.Graph.PowerShell.Model.Batch;
using Cyverex.Graph.PowerShell.Schema;
using Microsoft.Graph;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    [Cmdlet(VerbsCommon.Set, "CGraphResource", SupportsShouldProcess = true)]
    [Alias("Set-CGraph")]
    public sealed class SetCGraphResource : CGraphBatchAwareCmdlet, IDynamicParameters
    {
        private readonly CGraphDynamicParameter _dynamicParameters = new CGraphDynamicParameter(CGraphDynamicParameterFalgs.ResourceType | CGraphDynamicParameterFalgs.Property, false);

        [Alias("ID", "Name")]
        [Parameter(Mandatory = false, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public string Identifier { get; set; }

        [Alias("Target")]
        [Parameter(Mandatory = false, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public string Parent { get; set; }

        [Parameter(ValueFromPipeline = true, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public object InputObject { get; set; }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public PropertyValuesParameter Properties { get; set; }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public PropertyValueParameter Value { get; set; }

        [Parameter]
        [Alias("Async")]
        public SwitchParameter AsyncOperation { get; set; }

        [Parameter]
        [Alias("NoRef")]
        public SwitchParameter SuppressReference { get; set; }

        [Parameter(Mandatory = false)]
        public byte[] RawValue { get; set; }

        private bool IsRawValueRequest => RawValue != null;

        public object GetDynamicParameters()
        {
            if (IsConnected())
            {
                CGraphSchema cgs = GetCGraphSchema(Connection);
                return _dynamicParameters.GetDynamicParameters(cgs?.ODataSchema);
            }

            return _dynamicParameters.GetDefaultDynamicParameters();
        }

        protected override void ProcessRecord()
        {
            try
            {
                EnsureConnected();

                var endpoint = GetGraphEndpoint(Connection);
                var client = GetGraphClient(Connection);
                var context = CmdletHelper.GetObjectBuilderContext(GetCGraphContext(Connection), endpoint);

                var parameters = BuildParameters(context.Schema.ODataSchema);

                // Evaluate request method
                GraphRequest request = RequestBuilder.CreateRequest(parameters, context);
                if (request.Url.Operation != null)
                {
                    string resourceType = GetResourceType();

                    string method = (!string.Equals(request.Url.Operation, resourceType, StringComparison.OrdinalIgnoreCase)) ? request.Url.Operation : null;

                    InvokeMethodRequestParameters invokeMethodparameters = new InvokeMethodRequestParameters()
                    {
                        ResourceType = resourceType,
                        Method = method,
                        Id = GetRequestId(parameters.Id, method),

                        RequestId = parameters.RequestId,
                        HeaderOptions = parameters.HeaderOptions,
                        QueryOptions = parameters.QueryOptions,
                        ODataPath = parameters.ODataPath,
                        Parent = parameters.Parent,
                        Parameters = parameters.PropertiesToSet,
                        Async = AsyncOperation.IsPresent ? AsyncOperation.ToBool() : false,
                        RawValue = RawValue,
                    };

                    if (BatchOperation != null)
                    {
                        BatchRequestItem batchItem = BatchOperation.AddCallItem(context, client, invokeMethodparameters);
                        WriteObject(batchItem);
                    }
                    else
                    {
                        var enumerable = new GetGraphResourceEnumerable(
                            async () => await ResourceRequestProcessor.CallMethodAsync(client, context, invokeMethodparameters).ConfigureAwait(false),
                            async (r) => await ResourceRequestProcessor.GetNextResourceAsync(client, context, invokeMethodparameters, r.NextLink).ConfigureAwait(false)
                            );

                        foreach (var entity in enumerable)
                        {
                            object result = ResourceProcessingHelper.PostProcess(entity);
                            WriteObject(result);
                        }
                    }
                }

                // Evaluate set property method
                else if (BatchOperation != null)
                {
                    BatchRequestItem items = BatchOperation.AddSetItem(context, client, parameters);
                    WriteObject(items);
                }
                else
                {
                    var entities = ResourceRequestProcessor.SetResourceAsync(client, context, parameters).ConfigureAwait(false).GetAwaiter().GetResult()
                        .Entities;

                    foreach (var entity in entities)
                    {
                        object result = ResourceProcessingHelper.PostProcess(entity);
                        WriteObject(result);
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteUnrolledException(ex, ErrorCategory.ResourceUnavailable, null);

                throw;
            }
        }

        private SetResourceRequestParameters BuildParameters(Client.OData.Schema.ODataSchema schema)
        {
            string operation = GetResourceType();

            IDictionary<string, object> propertiesToSet;
            if (Properties != null)
            {
                propertiesToSet = Properties.ToDictionary();
            }
            else if (Value != null)
            {
                if (!_dynamicParameters.TryGetProperty(out string p))
                {
                    throw new System.InvalidOperationException();
                }
                if (p == null)
                {
                    if (!_dynamicParameters.TryGetResourceType(out p))
                    {
                        throw new System.InvalidOperationException();
                    }
                    propertiesToSet = Value.ToDictionary();
                }
                else
                {
                    propertiesToSet = new PropertyValueParameter(p, Value).ToDictionary();
                }
            }
            else
            {
                propertiesToSet = new Dictionary<string, object>();
            }

            string parent = (InputObject != null) ? CmdletHelper.GetParentFromInputObject(InputObject, schema) : Parent;
            string resolvedOperation = (!string.IsNullOrWhiteSpace(parent)) ? operation : ResourcePathUtils.ResolveResourceEndpoint(schema, operation);

            // Query parameters
            var queryOptions = QueryOptions?.ToDictionary().Select(o => new QueryOption(o.Key, o.Value.ToString())).ToArray();

            // Header options
            var headerOptions = HeaderOptions?.ToDictionary().Select(o => new HeaderOption(o.Key, o.Value.ToString())).ToArray();

            return new SetResourceRequestParameters()
            {
                RequestId = RequestId,
                ResourceType = resolvedOperation,

                // Specific parameters
                Id = Identifier,
                PropertiesToSet = propertiesToSet,
                Parent = parent,
                DependsOn = BatchDependsOn,

                Async = AsyncOperation.IsPresent ? AsyncOperation.ToBool() : false,
                NoRef = SuppressReference.IsPresent ? SuppressReference.ToBool() : false,
                QueryOptions = queryOptions,
                HeaderOptions = headerOptions,
                RawValue = RawValue,
            };
        }


        private string GetResourceType()
        {
            string resourceType = (InputObject != null) ? CmdletHelper.GetTypeFromInputObject(InputObject) : null;
            if (resourceType == null)
            {
                if (!_dynamicParameters.TryGetResourceType(out resourceType))
                {
                    throw new InvalidOperationException(string.Format(Strings.ParameterValueNotProvidedError, "ResourceType"));
                }
            }

            return resourceType;
        }

        private string GetRequestId(string id, string method)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(method))
            {
                return id;
            }

            int idx = id.LastIndexOf("/" + method, StringComparison.OrdinalIgnoreCase);
            if (idx > -1)
            {
                return id.Remove(idx);
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(method, id))
            {
                return null;
            }

            return id;
        }
    }
}
