/*
 * Tracks the selected and expanded attribute names of a query, with checks, additions, removals
 * and clearing for each list. Checks come in plain and Originally-prefixed forms, and the remove
 * methods return a bool. GetExpandSelection and GetExpandElementType answer per expanded property.
 */
using System.Collections.Generic;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IQueryAttributes
    {
        IEnumerable<string> All { get; }
        IEnumerable<string> Selected { get; }
        IEnumerable<string> Expanded { get; }
        IEnumerable<string> GetExpandSelection(string property);
        IEdmEntityType GetExpandElementType(string property);
        bool IsAllSelected { get; }
        bool IsAnySelected { get; }
        bool IsNothingSelected { get; }
        bool IsNothingExpanded { get; }

        bool IsSelected(string attrName);
        bool IsSelectedAnyOf(params string[] attrNames);
        bool IsSelectedOrDefault(string attrName);
        bool IsDefaultOrSelectedAnyOf(params string[] attrNames);
        bool IsAllOrSelectedAnyOf(params string[] attrNames);
        bool IsOriginallySelected(string attrName);
        bool IsOriginallySelectedOrDefault(string attrName);

        bool IsExpanded(string attrName);
        bool IsOriginallyExpanded(string attrName);

        void AddSelected(string attrName);
        void AddExpanded(string attrName);
        /// <summary>
        /// Takes the expanded property plus zero or more names, passed as params, for its
        /// selection.
        /// </summary>
        void AddExpanded(string attrName, params string[] selection);

        bool RemoveSelected(string attrName);
        bool RemoveExpanded(string attrName);

        void ClearSelection();
        void ClearExpansion();
    }
}
