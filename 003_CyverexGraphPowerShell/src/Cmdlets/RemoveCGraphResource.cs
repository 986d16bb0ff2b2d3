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
    [Cmdlet(VerbsCommon.Remove, "CGraphResource", SupportsShouldProcess = true)]
    [Alias("Remove-CGraph")]
    public sealed class RemoveCGraphResource : CGraphBatchAwareCmdlet, IDynamicParameters
    {
        private readonly CGraphDynamicParameter _dynamicParameters = new CGraphDynamicParameter(CGraphDynamicParameterFalgs.ResourceType, false);

        [Alias("ID")]
        [Parameter(Mandatory = false, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public string Identifier { get; set; }

        [Parameter(Mandatory = false, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public string Parent { get; set; }

        [Parameter(ValueFromPipeline = true, ParameterSetName = "Common")]
        [ValidateNotNullOrEmpty]
        public object InputObject { get; set; }

        [Parameter]
        [Alias("NoRef")]
        public SwitchParameter SuppressReference { get; set; }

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
                if (BatchOperation != null)
                {
                    BatchRequestItem batchItem = BatchOperation.AddDeleteItem(context, client, parameters);
                    WriteObject(batchItem);
                }
                else
                {
                    ResourceRequestProcessor.DeleteResourceAsync(client, context, parameters).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                this.WriteUnrolledException(ex, ErrorCategory.ResourceUnavailable, null);

                throw;
            }
        }

        private DeleteResourceRequestParameters BuildParameters(Client.OData.Schema.ODataSchema schema)
        {
            string resourceType = (InputObject != null) ? CmdletHelper.GetTypeFromInputObject(InputObject) : null;
            if (resourceType == null)
            {
                if (!_dynamicParameters.TryGetResourceType(out resourceType))
                {
                    throw new System.InvalidOperationException("Required parameter 'ResourceType' not specified.");
                }
            }

            string parent = (InputObject != null) ? CmdletHelper.GetParentFromInputObject(InputObject, schema) : Parent;
            string operation = (!string.IsNullOrWhiteSpace(parent)) ? resourceType : ResourcePathUtils.ResolveResourceEndpoint(schema, resourceType);

            // Query parameters
            var queryOptions = QueryOptions?.ToDictionary().Select(o => new QueryOption(o.Key, o.Value.ToString())).ToArray();

            // Header options
            var headerOptions = HeaderOptions?.ToDictionary().Select(o => new HeaderOption(o.Key, o.Value.ToString())).ToArray();

            return new DeleteResourceRequestParameters()
            {
                ResourceType = operation,

                // Specific parameters
                Id = Identifier,
                Parent = parent,

                NoRef = SuppressReference.IsPresent ? SuppressReference.ToBool() : false,
                QueryOptions = queryOptions,
                HeaderOptions = headerOptions,
            };
        }
    }
}
