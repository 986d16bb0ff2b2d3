/*
 * Configures a widget with an item cap, a message for an empty list, a name, an update time and a
 * NavLink.
 */
using System;

using Cyverex.ServiceManager.UIScheme.Core.Navigation;
namespace Cyverex.ServiceManager.UIScheme.Core.Dashboard
{
    public class ManagedItemWidget : UIComponent
    {
        /// <summary>
        /// Reads 3 unless a caller assigns another value.
        /// </summary>
        public int MaxItems { get; set; } = 3;

        public string NoItemsMessage { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Holds DateTime.MinValue when never set.
        /// </summary>
        public DateTime UpdateTime { get; set; }

        public NavLink MoreLink { get; set; }
    }
}
