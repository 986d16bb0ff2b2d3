/*
 * Subclass of entityReport that differs only in the object type string its constructor sets.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

public class threatsReport : entityReport
{
    public threatsReport()
    {
        this.SetObjectType("cyverex.graph.threatsReport");
    }
}
