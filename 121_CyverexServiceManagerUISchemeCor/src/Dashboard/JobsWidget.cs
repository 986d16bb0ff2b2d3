/*
 * Configures a jobs widget through settable properties, none of which is validated here.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Dashboard
{
    public class JobsWidget : UIComponent
    {
        /// <summary>
        /// Reads 3 unless a caller assigns another value.
        /// </summary>
        public int MaxItems { get; set; } = 3;
        public string NoItemsMessage { get; set; }
        public string Name { get; set; }
        public string StartJobUrl { get; set; }
        public string JobType { get; set; }
    }
}
