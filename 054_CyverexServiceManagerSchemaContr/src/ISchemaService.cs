using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Maintains the native interface that covers OData schema management.
/// 
/// This interface enables/disables the SMAPfS schema, which in turn enables/disables OData and everything else that is VFF related.
/// Internal storage of types and navigation properties.
/// It should not be used unless a type or navigation property is being explicitly added to the schema, which 
/// should generally not happen.  If a type is missing, it should be added to the GraphType table in managed SQL, 
/// and if a navigation property is missing, it should be added to the GraphRelationship table.  Following either modification, 
/// the schema cache on all servers can be updated with a call to POST /sm/schema/$reset.  This interface is strictly for 
/// cases where a metadata refresh of the VFF schema from those DB tables is not possible (if there is a bug preventing it 
/// from finding the type), as well as for testing/prototyping without a need to update the DB.
/// </summary>
public interface ISchemaService
{
    #region Properties

    /// <summary>
    /// The schema currently in use at runtime; reset and update calls can replace what it reflects.
    /// </summary>
    ISchema RuntimeSchema { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Clears cached schema state so that it is rebuilt on next use.
    /// </summary>
    Task ResetCacheAsync();
    Task UpdateAsync();
    /// <summary>
    /// Pre and post init hooks bracket schema initialization and are expected to be called in that
    /// order.
    /// </summary>
    Task PreInitAsync();
    Task PostInitAsync();
    /// <summary>
    /// The type argument fixes the kind of structured type that is returned for the full name.
    /// </summary>
    T GetStructuredType<T>(string fullName) where T : class, IEdmStructuredType;
    /// <summary>
    /// Adds types directly, without the usual refresh from the backing tables.
    /// </summary>
    void AddTypes(IEnumerable<IEdmStructuredType> schemaElements);
    /// <summary>
    /// Multiplicity sets whether the new navigation property points at one related entity or many.
    /// </summary>
    void AddNavigationProperty(string entityType, string navigationType,
        string navigationProperty, EdmMultiplicity multiplicity);

    #endregion
}
