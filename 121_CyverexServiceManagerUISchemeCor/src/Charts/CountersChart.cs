/*
 * Holds a chart's title and source URL as two string properties with no validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Charts
{
    public class CountersChart : UIComponent
    {
        public string SourceUrl { get; set; }

        public string Title { get; set; }
    }
}
