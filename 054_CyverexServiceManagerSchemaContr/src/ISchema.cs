using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Represents a schema containing entities, relationships, and operations.
/// </summary>
public interface ISchema
{
    #region Properties

    /// <summary>
    /// Gets the edm model.
    /// </summary>
    IEdmModel Model { get; }
    /// <summary>
    /// True once Initialize has supplied a model; Reset is expected to return the schema to its
    /// uninitialized state.
    /// </summary>
    bool Initialized { get; }

    #region Navigation

    /// <summary>
    /// Gets the <see cref="IEdmEntityType"/> by name.
    /// </summary>
    /// <param name="name">The entity name.</param>
    /// <returns>An <see cref="IEdmEntityType"/></returns>
    IEdmEntityType GetEntityType(string name);

    /// <summary>
    /// Gets all <see cref="IEdmEntityType"/>s in the schema.
    /// </summary>
    /// <returns>
    /// A collection of <see cref="IEdmEntityType"/>s
    /// .</returns>
    IEnumerable<IEdmEntityType> GetEntityTypes();

    /// <summary>
    /// Structured types cover complex types as well as entity types, so this resolves names that
    /// GetEntityType would not.
    /// </summary>
    IEdmStructuredType GetStructuredType(string name);

    IEnumerable<IEdmSingleton> GetSingletons();
    
    /// <summary>
    /// Return all structural properties
    /// </summary>
    IEnumerable<string> GetStructuralProps(IEdmStructuredType type);
    
    /// <summary>
    /// Return all navigation properties
    /// </summary>
    IEnumerable<IEdmNavigationProperty> GetNavigationProps(IEdmStructuredType type);

    /// <summary>
    /// Returns structural and navigation properties together, unlike the two narrower getters
    /// above.
    /// </summary>
    IEnumerable<IEdmProperty> GetProperties(IEdmStructuredType type);
    /// <summary>
    /// Keyed by property name, for repeated lookups on the same type without a linear scan.
    /// </summary>
    Dictionary<string, IEdmProperty> GetPropertiesLookup(IEdmStructuredType type);
    IEdmNavigationProperty GetNavigationProperty(IEdmStructuredType type, string name);
    /// <summary>
    /// Lets a caller tell a navigation property from a structural one before choosing which getter
    /// to call.
    /// </summary>
    bool IsNavigationProperty(IEdmStructuredType type, string name);
    IEdmProperty GetStructuredProperty(IEdmStructuredType type, string name);
    IEdmProperty GetProperty(IEdmStructuredType type, string name);
    /// <summary>
    /// Takes no declaring type, so the name is matched across the schema rather than on one type.
    /// </summary>
    IEdmProperty FindProperty(string propName);

    #endregion

    #region Type Mappings

    /// <summary>
    /// The string form takes a backend object type name, matching the string overload of
    /// GetClrType.
    /// </summary>
    IEdmType GetEdmType(string objectType);
    IEdmType GetEdmType(Type clrType);

    /// <summary>
    /// Gets type clr type for edm type
    /// </summary>
    /// <param name="objectType">The backend object type.</param>
    Type GetClrType(string objectType);

    /// <summary>
    /// Gets type clr type for edm type
    /// </summary>
    /// <param name="type">The edm type.</param>
    Type GetClrType(IEdmType type);

    /// <summary>
    /// Resolves the entity sets through which instances of the entity type are addressed.
    /// </summary>
    EntitySets GetEntityPaths(IEdmEntityType type);

    #endregion

    #endregion

    #region Operations

    /// <summary>
    /// Takes an operation target and yields one operation, whereas FindOperations may return
    /// several for a name.
    /// </summary>
    Operation GetOperation(string operationTarget);
    IEnumerable<Operation> FindOperations(string operation);
    /// <summary>
    /// The collection flag picks operations bound to a collection of the type rather than to a
    /// single instance.
    /// </summary>
    IEnumerable<Operation> GetOperations(IEdmStructuredType type, bool collection);
    IEnumerable<Operation> GetOperations(IEdmStructuredType type);
    /// <summary>
    /// Grouped by name, so overloaded bound operations share a single key.
    /// </summary>
    ILookup<string, IEdmOperation> GetBoundOperations(IEdmType edmType, bool collection);
    ILookup<string, IEdmOperation> GetBoundOperations(string type, bool collection);
    [Obsolete]
    ILookup<string, IEdmVocabularyAnnotation> GetAnnotations(IEdmVocabularyAnnotatable target);

    #endregion

    #region Utility

    /// <summary>
    /// Must run before the lookups above are used; the model passed here backs the Model property.
    /// </summary>
    void Initialize(IEdmModel model);

    void Reset();

    /// <summary>
    /// The includeAbstracts flag controls whether abstract types in the chain appear in the result.
    /// </summary>
    IEnumerable<IEdmStructuredType> GetTypeHierarchy(IEdmStructuredType type, bool includeAbstracts);

    /// <summary>
    /// Gets a <see cref="HashSet{IEdmEntityType}"/> containing the passed in
    /// type as well as any discovered child types that derive (directly or transitively)
    /// from the initial type.
    /// </summary>
    /// <param name="objectType">The object type.</param>
    /// <returns>A <see cref="HashSet{IEdmEntityType}"/></returns>
    HashSet<IEdmEntityType> GetEntityHierarchy(string objectType);
    /// <summary>
    /// Both arguments are type names; a type counts as derived from itself.
    /// </summary>
    bool IsDerivedOrSameType(string baseTypeName, string derivedTypeName);

    /// <summary>
    /// Gets all <see cref="IEdmProperty"/> instances that are instances of the
    /// supplied type.  This supports the concept of COLLECTION($select=1,2) semantics,
    /// where specific properties are identified to load on a known instance of a type.
    /// </summary>
    /// <param name="graphObject">The object to get instance properties for.</param>
    /// <returns>An enumerable of <see cref="IEdmProperty"/>.</returns>
    IEnumerable<IEdmProperty> GetInstanceProperties(
        GraphObject graphObject, IEnumerable<string> complexPropertyPaths, IEdmStructuredType declaringType = null);

    #endregion
}
