/*
 * Reports one replication outcome, a controller name with an executionError, in plain
 * auto-properties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class replicationResult : GraphObject
{
    public string controller { get; set; }
    public executionError error { get; set; }
}
