/*
 * Holds the $select and $expand state of one OData query and lets callers ask about and change it.
 * The constructor turns the clause into case-insensitive sets of selected paths and expanded
 * navigation names, plus per-expansion nested selections and element types. It keeps untouched
 * copies of both sets, so the IsOriginally methods still answer from the request after the current
 * sets are edited. The OrDefault helpers treat a request without $select, or with a wildcard, as
 * selecting everything. The Add, Remove and Clear members change only the current sets and the
 * expansion maps.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryAttributes : IQueryAttributes
    {
        /// <summary>
        /// One expanded navigation property: its name, the paths selected inside it, and its entity
        /// element type.
        /// </summary>
        internal class Expansion
        {
            internal string Name { get; set; }

            internal string[] Selection { get; set; }

            internal IEdmEntityType Type { get; set; }
        }

        private HashSet<string> selected;
        private HashSet<string> expanded;
        private HashSet<string> originalSelected;
        private HashSet<string> originalExpanded;
        /// <summary>
        /// Keyed with the default case-sensitive comparer, unlike expandTypes and the name sets, so
        /// GetExpandSelection needs the exact spelling.
        /// </summary>
        private Dictionary<string, string[]> expandSelection;
        private Dictionary<string, IEdmEntityType> expandTypes;
        private readonly IEdmEntityType entityType;

        public QueryAttributes(SelectExpandClause clause, IEdmEntityType entityType)
        {
            this.entityType = entityType;

            var expansions = BuildExpansion(clause);

            originalExpanded = expansions.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Duplicate names from the two kinds of select items are merged: their selections are
            // combined without repeats, and the type of the first one is kept.
            expandSelection = expansions.GroupBy(a => a.Name).ToDictionary(a => a.Key, a => a.SelectMany(c => c.Selection).Distinct().ToArray());
            expandTypes = expansions.GroupBy(a => a.Name).ToDictionary(a => a.Key, a => a.FirstOrDefault().Type, StringComparer.OrdinalIgnoreCase);
            expanded = expansions.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Built with mainSelection true, so a wildcard in the top-level $select sets
            // IsAllSelected here.
            var selection = BuildSelection(clause, true);

            originalSelected = selection.ToHashSet(StringComparer.OrdinalIgnoreCase);
            selected = selection.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<string> Selected
        {
            get => selected;

            // A null or empty value clears the set instead of replacing it; neither path changes
            // IsAllSelected.
            set
            {
                if ((value is not null) && value.Any())
                {
                    selected = value.ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    selected.Clear();
                }
            }
        }

        public IEnumerable<string> Expanded => expanded;

        public IEnumerable<string> GetExpandSelection(string property)
        {
            // Names with no recorded selection give an empty sequence.
            expandSelection.TryGetValue(property, out string[] selection);

            return selection ?? Enumerable.Empty<string>();
        }

        public IEdmEntityType GetExpandElementType(string property)
        {
            expandTypes.TryGetValue(property, out IEdmEntityType type);

            return type;
        }

        /// <summary>
        /// Selected names followed by expanded ones; a name in both sets appears twice.
        /// </summary>
        public IEnumerable<string> All => selected.Concat(expanded);

        public bool IsSelected(string attrName) => selected.Contains(attrName);

        public bool IsSelectedAnyOf(params string[] attrNames) => attrNames.Any(IsSelected);

        /// <summary>
        /// With no $select at all, IsSelectedOrDefault("Name") is true because IsNothingSelected
        /// is; with $select=Id it is false, since Id is the only selected name.
        /// </summary>
        public bool IsSelectedOrDefault(string attrName) => IsNothingSelected || IsAllSelected || IsSelected(attrName);

        public bool IsDefaultOrSelectedAnyOf(params string[] attrNames) => IsNothingSelected || IsAllSelected || IsSelectedAnyOf(attrNames);

        public bool IsAllOrSelectedAnyOf(params string[] attrNames) => IsAllSelected || IsSelectedAnyOf(attrNames);

        public bool IsOriginallySelectedOrDefault(string attrName) => IsNothingSelected || IsAllSelected || IsOriginallySelected(attrName);

        public bool IsOriginallySelected(string attrName) => originalSelected.Contains(attrName);

        public bool IsExpanded(string attrName) => expanded.Contains(attrName);

        public bool IsOriginallyExpanded(string attrName) => originalExpanded.Contains(attrName);

        public bool IsAnySelected => Selected.Any();

        public bool IsAllSelected { get; private set; }

        /// <summary>
        /// False once a wildcard was seen even though the set is empty, because the wildcard adds
        /// no paths.
        /// </summary>
        public bool IsNothingSelected => !IsAllSelected && (selected.Count == 0);

        public bool IsNothingExpanded => (expanded.Count == 0);

        public void AddSelected(string attrName) => selected.Add(attrName);

        /// <summary>
        /// Re-adding an expansion that has a nested selection empties it, the state BuildExpansion
        /// gives an expansion without nested $select. A new name goes into the current set only,
        /// and its element type is looked up when an entity type was given.
        /// </summary>
        public void AddExpanded(string attrName)
        {
            if (expanded.Contains(attrName))
            {
                if (GetExpandSelection(attrName)?.Any() == true)
                {
                    SetExpandSelection(attrName, Array.Empty<string>());
                }
            }
            else
            {
                expanded.Add(attrName);

                if (entityType is not null)
                {
                    var prop = entityType.FindProperty(attrName);
                    // AsElementType unwraps a collection, so a to-many navigation also yields its
                    // entity type.
                    var elem = prop?.Type?.Definition?.AsElementType();

                    if (elem is IEdmEntityType type)
                    {
                        expandTypes.TryAdd(attrName, type);
                    }
                }
            }
        }

        /// <summary>
        /// An existing expansion with a non-empty selection gets the new paths merged without
        /// repeats; one with an empty selection is left unchanged. A new name gets exactly the
        /// given paths and, unlike the single-argument overload, no element type.
        /// </summary>
        public void AddExpanded(string attrName, params string[] selection)
        {
            if (expanded.Contains(attrName))
            {
                var sel = GetExpandSelection(attrName);

                if ((sel is not null) && sel.Any())
                {
                    SetExpandSelection(attrName, sel.Concat(selection).Distinct().ToArray());
                }
            }
            else
            {
                expanded.Add(attrName);
                SetExpandSelection(attrName, selection);
            }
        }

        public bool RemoveSelected(string attrName) => selected.Remove(attrName);

        public bool RemoveExpanded(string attrName) => expanded.Remove(attrName);

        public void ClearSelection() => selected.Clear();

        public void ClearExpansion() => expanded.Clear();

        private void SetExpandSelection(string propName, string[] selected)
        {
            expandSelection[propName] = selected ?? Array.Empty<string>();
        }

        private IEnumerable<string> BuildSelection(SelectExpandClause clause, bool mainSelection)
        {
            // A missing clause, the clause's all-selected flag or an empty item list give no
            // paths.
            if ((clause is null) || clause.AllSelected || !clause.SelectedItems.Any())
            {
                return Array.Empty<string>();
            }

            // A wildcard also gives no paths; only the top-level call records it in IsAllSelected,
            // so a wildcard inside an expansion just leaves that expansion's selection empty.
            if (clause.SelectedItems.Any(item => item is WildcardSelectItem))
            {
                if (mainSelection)
                {
                    IsAllSelected = true;
                }

                return Array.Empty<string>();
            }

            // Each path is its segment identifiers joined with slashes, so selecting City inside
            // Address gives Address/City. The sequence is lazy; callers materialise it.
            return clause.SelectedItems.OfType<PathSelectItem>().Select(item =>
            {
                var items = item.SelectedPath.OfType<ODataPathSegment>().Select(segment => segment.Identifier);

                return string.Join("/", items);
            });
        }

        private IEnumerable<Expansion> BuildExpansion(SelectExpandClause clause)
        {
            if ((clause is null) || !clause.SelectedItems.Any())
            {
                return Array.Empty<Expansion>();
            }

            // Names come from the first navigation segment of each expand path, and the nested
            // select is read with mainSelection false.
            var expand1 = clause.SelectedItems.OfType<ExpandedNavigationSelectItem>().ToArray().Select(item =>
            {
                var nSegment = item.PathToNavigationProperty.OfType<NavigationPropertySegment>().FirstOrDefault();

                return new Expansion()
                {
                    Name = nSegment?.Identifier,
                    Selection = BuildSelection(item.SelectAndExpand, false).ToArray(),
                    Type = nSegment?.EdmType?.AsElementType() as IEdmEntityType
                };
            });

            var pathSelectItem = clause.SelectedItems.OfType<PathSelectItem>().ToArray();

            // Select paths that go through a navigation property count as expansions too; plain
            // property paths yield null and are filtered out.
            var expand2 = pathSelectItem.Select(item =>
            {
                var nSegment = item.SelectedPath.OfType<NavigationPropertySegment>().FirstOrDefault();

                if (nSegment is null)
                {
                    return null;
                }

                return new Expansion()
                {
                    Name = nSegment?.Identifier,
                    Selection = BuildSelection(item.SelectAndExpand, false).ToArray(),
                    Type = nSegment?.EdmType?.AsElementType() as IEdmEntityType
                };
            }).Where(a => a is not null);

            return expand1.Concat(expand2).ToArray();
        }
    }
}
