/*
 * Sets an admin unit's menu order from its position among all admin units, sorted by a fixed
 * precedence. Build fetches every admin unit from the admin objects service, sorts a copy with the
 * shared AdminUnitComparer instance, finds the current unit by id and writes its index times 100.
 * A unit not in the list gets 100000. The resulting order is Dashboards, Active Directory, other
 * units by name, Microsoft 365, then Self-Service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Attributes.AdminUnits;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Attributes.AdminUnits
{
    /// <summary>
    /// Builds the MenuOrder attribute
    /// </summary>
    internal sealed class MenuOrder : IAdminUnitAttributeBuilder
    {
        private readonly IAdminObjectsService adminObjectsService;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="adminObjectsService">Instance of <see cref="IAdminObjectsService"/></param>
        public MenuOrder(IAdminObjectsService adminObjectsService)
        {
            this.adminObjectsService = adminObjectsService;
        }

        /// <inheritdoc/>
        public IEnumerable<string> Attributes { get; } = new[] { "Order" };

        /// <inheritdoc/>
        public void Build(adminUnit resultEntity, AdminUnitAttributeContext context)
        {
            // sorted by name
            IReadOnlyDictionary<Guid, AdminUnitWebQuery> allAdmunUnits = this.adminObjectsService.GetAllAdminUnits();
            // With no admin units, the entity's Order is left untouched.
            if (allAdmunUnits == null || allAdmunUnits.Count == 0)
            {
                return;
            }

            // The units are copied into a new list so they can be sorted; the dictionary's values
            // carry no order of their own.
            var sortedAdminUnits = new List<AdminUnitWebQuery>(allAdmunUnits.Values);
            var comparer = AdminUnitComparer.Instance;
            sortedAdminUnits.Sort(comparer);

            // Matched by AdminUnitId, so context.AdminUnit must be set.
            AdminUnitWebQuery matchingAdminUnit = sortedAdminUnits.FirstOrDefault(d => d.AdminUnitId == context.AdminUnit.AdminUnitId);
            // For example, Dashboards at index 0 gets 0 and Active Directory at index 1 gets 100.
            if (matchingAdminUnit != null)
            {
                // multiply by 100 so we dont confuse the order of 1 with a ! 
                resultEntity.Order = sortedAdminUnits.IndexOf(matchingAdminUnit) * 100;
            }
            else
            {
                // An unmatched unit sorts after every matched one only while there are fewer than
                // 1000 units, since index 1000 would also give 100000.
                resultEntity.Order = 100000;
            }
        }

        /// <summary>
        /// Orders admin units by name with a fixed precedence, comparing names ignoring case. Each
        /// named group is checked in turn, and the first group that either side belongs to decides
        /// the result.
        /// </summary>
        private class AdminUnitComparer : IEqualityComparer<AdminUnitWebQuery>, IComparer<AdminUnitWebQuery>
        {
            private const string ActiveDirectory = "Active Directory";
            private const string M365 = "Microsoft 365";
            private const string SelfService = "Self-Service";
            private const string Dashboards = "Dashboards";

            internal static readonly AdminUnitComparer Instance = new AdminUnitComparer();

            private AdminUnitComparer()
            {
            }

            public int Compare(AdminUnitWebQuery x, AdminUnitWebQuery y)
            {
                // Nulls sort before any unit, and two nulls compare equal.
                if (x == null && y == null)
                {
                    return 0;
                }

                if (x == null && y != null)
                {
                    return -1;
                }

                if (x != null && y == null)
                {
                    return 1;
                }

                // push dashboards to the top
                if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, Dashboards) || StringComparer.OrdinalIgnoreCase.Equals(y.Name, Dashboards))
                {
                    // Dashboards sorts before everything else, and two Dashboards units compare
                    // equal.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, Dashboards))
                        {
                            return -1;
                        }

                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }

                // push AD to the top (after dashboards)
                if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, ActiveDirectory) || StringComparer.OrdinalIgnoreCase.Equals(y.Name, ActiveDirectory))
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, ActiveDirectory))
                        {
                            return -1;
                        }

                        return 1;
                    }

                    return 0;
                }

                // push m365 after active directory
                if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, M365) || StringComparer.OrdinalIgnoreCase.Equals(y.Name, M365))
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name))
                    {
                        // When either side is Microsoft 365, x sorts first only if it is an
                        // ordinary unit or y is Self-Service. For example, x = Zeta with y =
                        // Microsoft 365 gives -1, and x = Microsoft 365 with y = Self-Service also
                        // gives -1. So Microsoft 365 lands after ordinary units and before
                        // Self-Service.
                        if ((!StringComparer.OrdinalIgnoreCase.Equals(x.Name, M365) && !StringComparer.OrdinalIgnoreCase.Equals(x.Name, SelfService)) || StringComparer.OrdinalIgnoreCase.Equals(y.Name, SelfService))
                        {
                            return -1;
                        }

                        return 1;
                    }

                    return 0;
                }

                // push self service after 365
                if (StringComparer.OrdinalIgnoreCase.Equals(x.Name, SelfService) || StringComparer.OrdinalIgnoreCase.Equals(y.Name, SelfService))
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name))
                    {
                        // Self-Service sorts after every other unit that reaches this check.
                        if (!StringComparer.OrdinalIgnoreCase.Equals(x.Name, SelfService))
                        {
                            return -1;
                        }

                        return 1;
                    }

                    return 0;
                }

                // when all else is equal, sort by name
                return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Two units are equal when their names match ignoring case. Two nulls are equal, and a
            /// null never equals a unit.
            /// </summary>
            public bool Equals(AdminUnitWebQuery x, AdminUnitWebQuery y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null && y != null)
                {
                    return false;
                }

                if (x != null && y == null)
                {
                    return false;
                }

                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(AdminUnitWebQuery obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
