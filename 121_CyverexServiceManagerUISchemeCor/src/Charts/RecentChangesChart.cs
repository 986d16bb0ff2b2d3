/*
 * Describes a chart through settable properties: a source URL and titles, the period dropdown
 * options, an update interval, filter annotations and a default saved query. None of these
 * properties carries a validation attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Filtering;
namespace Cyverex.ServiceManager.UIScheme.Core.Charts
{
    public class RecentChangesChart : UIComponent
    {
        public string SourceUrl { get; set; }

        public string Title { get; set; }

        public string PeriodTitle { get; set; }

        public IEnumerable<DropdownOption> PeriodOptions { get; set; }

        /// <summary>
        /// An int, so it reads 0 when a caller never assigns it.
        /// </summary>
        public int UpdateIntervalInSeconds { get; set; }

        public FormFieldAnnotation[] HistoryFilterAnnotations { get; set; }

        public SavedQueryDesc DefaultQuery { get; set; }
    }
}
