/*
 * A plain data holder for error information: unlike the GraphObject types nearby, its values live
 * in ordinary auto-properties, not in stored members.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class errorDetails
{
    public string Source { get; set; }
    public string Details { get; set; }
    public int Error { get; set; }
    public bool ErrorSpecified { get; set; }
    public string Description { get; set; }
}
