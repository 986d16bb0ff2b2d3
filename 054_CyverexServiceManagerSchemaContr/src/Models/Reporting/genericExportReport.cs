/*
 * Subclass of entityReport whose constructor runs after the base constructor and sets its own
 * object type string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

public class genericExportReport : entityReport
{
    public genericExportReport()
    {
        this.SetObjectType("cyverex.graph.genericExportReport");
    }
}
