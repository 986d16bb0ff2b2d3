/*
 * Service-level policy registered under the office location identifier. Its constructor keeps the
 * object location service and looks up the history record entity type from the schema for later
 * use.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Log = log4net.ILog;
using Cyverex.ServiceManager.Office365.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.ObjectLocation;

internal sealed class OfficeLocationPolicy : global::Cyverex.ServiceManager.Policy.Contracts.Policy
{
    private readonly IObjectLocationService locationService;
    private readonly IEdmEntityType recordType;

    public OfficeLocationPolicy(
        Log logger,
        IObjectLocationService locationService,
        ISchema schema) : base(logger, PolicyType.Service, BuiltinPolicyId.OfficeLocation)
    {
        this.locationService = locationService;
        // The type is resolved once here, so schema lookups are not repeated per call.
        recordType = schema.GetEntityType("cyverex.graph.historyRecord");
    }
}
