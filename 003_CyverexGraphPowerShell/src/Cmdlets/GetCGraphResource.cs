using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model.Batch;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Parameters;
using Cyverex.Graph.PowerShell.Requests;
using Cyverex.Graph.PowerShell.Schema;
using Microsoft.Graph;
using System;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
	[Cmdlet(VerbsCommon.Get, NounsCGraph.CGraphResource, SupportsShouldProcess = true)]
	[Alias("Get-CGraph")]
	public sealed class GetCGraphResource : GetCGraphCmdlet, IDynamicParameters
	{
		private readonly CGraphDynamicParameter _dynamicParameters = new(CGraphDynamicParameterFalgs.ResourceType, true);

		[Alias("ID", "Name")]
		[Parameter(ParameterSetName = ParameterSetNames.Common)]
		[ValidateNotNullOrEmpty]
		public string? Identifier { get; set; }

		[Alias("Target")]
		[Parameter(ParameterSetName = ParameterSetNames.Common)]
		[ValidateNotNullOrEmpty]
		public string? Parent { get; set; }

		[Parameter(Mandatory = false, ValueFromPipeline = true, ParameterSetName = ParameterSetNames.Common)]
		[ValidateNotNullOrEmpty]
		public object? InputObject { get; set; }

		[Parameter(Mandatory = false)]
		[Alias("NoDefProps")]
		public SwitchParameter DoNotAddDefaultProperties { get; set; }

		[Parameter(Mandatory = false)]
		public SwitchParameter RawValue { get; set; }

		/// <summary>
		/// Provides parameters dynamically based on available schema
		/// </summary>
		public object? GetDynamicParameters()
		{
			if (IsConnected())
			{
				var cGraphSchema = GetCGraphSchema(Connection!);

				return _dynamicParameters.GetDynamicParameters(cGraphSchema?.ODataSchema);
			}
			else
			{
				return _dynamicParameters.GetDefaultDynamicParameters();
			}
		}

		/// <summary>
		/// Method is called by PowerShell for each input element.
		/// </summary>
		protected override void ProcessRecord()
		{
			try
			{
				EnsureConnected();

				var endpoint = GetGraphEndpoint(Connection!);
				var client = GetGraphClient(Connection!);
				var cGraphContext = GetCGraphContext(Connection!);
				var context = CmdletHelper.GetObjectBuilderContext(cGraphContext, endpoint);

				var requestParameters = BuildParameters(context.Schema.ODataSchema, cGraphContext?.GraphEnvironment?.IsMsEnvironment == true);

				if (BatchOperation is not null)
				{
					var batchItem = BatchOperation.AddGetItem(context, client, requestParameters);
					WriteObject(batchItem);
				}
				else
				{
					var getEnumerable = new GetGraphResourceEnumerable(
						requestParameters.MaxResults,
						firstQuery: () => ResourceRequestProcessor.GetResourceAsync(client, context, requestParameters),
						nextQuery: (r) => ResourceRequestProcessor.GetNextResourceAsync(client, context, requestParameters, r.NextLink),
						postProcessor: ResourceProcessingHelper.PostProcess);

					foreach (var item in getEnumerable)
					{
						WriteObject(item);
					}
				}
			}
			catch (Exception e)
			{
				WriteUnrolledException(e, ErrorCategory.ResourceUnavailable);
				throw;
			}
		}

		private GetResourceRequestParameters BuildParameters(ODataSchema schema, bool isMsGraph)
		{
			string? parent = null;
			string? endpoint = null;
			string? identifier = null;
			string? oDataPath = null;

			if (string.IsNullOrWhiteSpace(ODataPath))
			{
				if (!_dynamicParameters.TryGetResourceType(out var resourceType))
				{
					throw new InvalidOperationException();
				}

				parent = InputObject is null
					? Parent
					: CmdletHelper.GetParentFromInputObject(InputObject, schema);

				endpoint = !string.IsNullOrWhiteSpace(parent)
					? resourceType
					: ResourcePathUtils.ResolveResourceEndpoint(schema, resourceType);

				identifier = Identifier is null
					? null
					: isMsGraph
						? Identifier
						: RequestParametersHelper.EscapeODataPathSegment(Identifier);

				if (DeletedItems.IsPresent && DeletedItems.ToBool())
				{
					if (!string.IsNullOrWhiteSpace(parent))
					{
						throw new CGraphCmdletException(string.Format(Strings.ParameterValueNotSupportedError, "DeletedItems"), (int)System.Net.HttpStatusCode.InternalServerError);
					}

					parent = GlobalConfiguration.MsGraphDeletedItemsEndpoint;
					endpoint = !string.IsNullOrWhiteSpace(Identifier)
						? null
						: ResourcePathUtils.ResolveTypeFullNameByEndpoint(schema, endpoint);
				}
			}
			else
			{
				oDataPath = ODataPath;
			}

			string[]? properties = Properties;

			if (properties is not null)
			{
				properties = [.. properties.Distinct(StringComparer.OrdinalIgnoreCase)];

				if (properties.Any(o => o.StartsWith("extension_")))
				{
					properties = null;
				}
			}

			string? filter = RequestParametersHelper.GetFilter(Filter, ODataFilter, schema, EvaluateVariable);

			var qo = QueryOptions?.ToDictionary().Select(o => new QueryOption(o.Key, o.Value.ToString()!)).ToArray();
			var ho = HeaderOptions?.ToDictionary().Select(o => new HeaderOption(o.Key, o.Value.ToString()!)).ToArray();

			var top = RequestParametersHelper.GetTop(Top, MaxResults, All.IsPresent && All.ToBool());
			var maxResults = RequestParametersHelper.GetMaxResults(top ?? 0, MaxResults, All.IsPresent && All.ToBool());

			var requestParameters = new GetResourceRequestParameters
			{
				RequestId = RequestId,
				ResourceType = endpoint,
				Id = identifier,
				Parent = parent,
				ODataPath = oDataPath,
				Count = Count.IsPresent ? Count.ToBool() : null,
				Expand = Expand,
				Filter = filter,
				OrderBy = null,
				Search = null,
				Properties = properties,
				Skip = Skip <= 0 ? null : Skip,
				Top = top,
				MaxResults = maxResults,
				DependsOn = BatchDependsOn,
				QueryOptions = qo,
				HeaderOptions = ho,
				NoDefaultProperties = DoNotAddDefaultProperties.IsPresent && DoNotAddDefaultProperties.ToBool(),
				IsValueRequest = RawValue
			};

			return requestParameters;
		}
	}
}
