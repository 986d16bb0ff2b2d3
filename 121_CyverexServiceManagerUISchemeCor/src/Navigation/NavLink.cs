/*
 * Defines a navigation entry that can nest further entries through Links, which builds a tree of
 * NavLink objects.
 */
using System.ComponentModel.DataAnnotations;

using System.Collections.Generic;
namespace Cyverex.ServiceManager.UIScheme.Core.Navigation
{
    public class NavLink
    {
        public string Icon { get; set; }

        /// <summary>
        /// Only Name is required, and validation rejects null, empty or whitespace text.
        /// </summary>
        [Required]
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string ObjectType { get; set; }

        public string Url { get; set; }

        public IEnumerable<NavLink> Links { get; set; }

        /// <summary>
        /// Reads 3 unless a caller assigns another value.
        /// </summary>
        public int MaxHierarchyLevel { get; set; } = 3;

        public string MapToUrl { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays null and is distinct from false.
        /// </summary>
        public bool? CollapseByDefault { get; set; }

        public bool? IsSelectable { get; set; }

        public string[] ChildrenOrders { get; set; }
    }
}
