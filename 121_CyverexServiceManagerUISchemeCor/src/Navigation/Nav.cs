/*
 * Holds a sequence of NavLink groups, an optional AjaxAction and a compact flag.
 */
using System.ComponentModel.DataAnnotations;

using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
namespace Cyverex.ServiceManager.UIScheme.Core.Navigation
{
    public class Nav : UIComponent
    {
        /// <summary>
        /// Required fails only on a null sequence, so an empty sequence still passes validation.
        /// </summary>
        [Required]
        public IEnumerable<NavLink> Groups { get; set; }

        public AjaxAction LoadAction { get; set; }

        public bool Compact { get; set; }
    }
}
