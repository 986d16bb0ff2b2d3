/*
 * CSV report settings, fixed to the csv file format. Adds the selected property names whose
 * structured values expand into separate columns and rows.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Reporting.Csv;

public class CsvReportConfig : ReportConfig
{
    #region Constructors
    public CsvReportConfig(QueryParameters query) :
        base(query, reportFileFormat.csv)
    {
    }
    #endregion

    #region Properties
    public IEnumerable<string> ExpandedProperties { get; set; }
    #endregion
}
