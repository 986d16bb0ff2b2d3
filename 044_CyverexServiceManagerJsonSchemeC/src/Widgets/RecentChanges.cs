/*
 * A widget that pairs a line chart with a set of dropdown period options; both properties are
 * marked Required for data-annotation validation.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets
{
    public class RecentChanges : Widget
    {
        /// <summary>
        /// The context goes straight to the Widget base constructor; no properties are set here.
        /// </summary>
        public RecentChanges(ISchemeRequestContext context) : base(context)
        {
        }

        [Required]
        public LineChart LineChart { set; get; }

        /// <summary>
        /// Required rejects only a null sequence, so an empty set of period options still passes
        /// validation.
        /// </summary>
        [Required]
        public IEnumerable<DropdownOption> PeriodOptions { set; get; }
    }
}
