using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Defines an ordering for a query.
    /// </summary>
    public interface IQueryOrder
    {
        /// <summary>
        /// Gets the expression being evaluated for the sort order.
        /// </summary>
        SingleValueNode Expression { get; }

        /// <summary>
        /// Gets the direction (ascending, descending) for the sort.
        /// </summary>
        OrderByDirection Direction { get; }

        /// <summary>
        /// Gets the next instance for the order clause. It will be null if there is no further ordering specified.
        /// </summary>
        IQueryOrder ThenBy { get; }
        /// <summary>
        /// Gets the whole expression for this order expression.
        /// </summary>
        string Value { get; }

        /// <summary>
        /// Gets the property name, if this expression is a single property.
        /// </summary>
        string PropertyName { get; }

        /// <summary>
        /// Replace a property with another in this order expression.
        /// </summary>
        /// <param name="original">Original name of the property.</param>
        /// <param name="desired">The new name for the property.</param>
        /// <param name="type">The entity type that is being used by this order expression.</param>
        /// <returns>True if the semantics of the expression changed, false if not.</returns>
        bool ReplaceProperty(string original, string desired, IEdmStructuredType type);

        /// <summary>
        /// Replace a property with another in this order expression.
        /// </summary>
        /// <param name="original">Original name of the property.</param>
        /// <param name="desired">The new names for the property.</param>
        /// <param name="type">The entity type that is being used by this order expression.</param>
        /// <returns>True if the semantics of the expression changed, false if not.</returns>
        bool ReplaceProperties(string original, string[] desired, IEdmStructuredType type);

        /// <summary>
        /// Adds a new order property to the query.
        /// </summary>
        /// <param name="property">The property to be sorted on.</param>
        /// <param name="direction">The direction to be sorted.</param>
        /// <returns>True if the semantics of the expression changed, false if not.</returns>
        bool TryAdd(IEdmProperty property, OrderByDirection direction);
    }
}
