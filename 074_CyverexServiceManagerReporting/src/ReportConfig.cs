/*
 * Holds the settings for a report. Name, description, timestamps, object type and time zone are
 * settable, while format and query are fixed when a derived type calls the protected constructor.
 */
using System;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Reporting
{
    public class ReportConfig
    {
        protected ReportConfig(
            QueryParameters query,
            reportFileFormat format)
        {
            this.Format = format;
            // A null query is replaced by a new QueryParameters, so Query is never null.
            this.Query = query ?? new QueryParameters();
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime CreationDateTime { get; set; }

        public string ObjectType { get; set; }

        public string TimeZone { get; set; }

        public reportFileFormat Format { get; }

        public QueryParameters Query { get; }
    }
}
