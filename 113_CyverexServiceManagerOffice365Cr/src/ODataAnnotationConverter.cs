/*
 * Turns crawler test results into OData vocabulary annotations: each tested property becomes one
 * boolean annotation whose term is named after its group's category and whose value says whether
 * the property passed cleanly. Private stub implementations of the EDM interfaces stand in for a
 * real model and carry only the names, kinds and types the annotations need. Input is walked
 * entity by entity, then group by group, then property by property, so output order follows the
 * input enumerations.
 */
using Cyverex.ServiceManager.Office365.Crawler.Contracts.Contracts;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Office365.Crawler;

internal sealed class ODataAnnotationConverter
{
    /// <summary>
    /// Full term names as namespace plus last segment; BooleanTermStub splits them back at the
    /// final dot, so each one must contain a dot.
    /// </summary>
    private const string SearchSelectableTerm = "Cyverex.Schema.SearchSelectable";
    private const string InstanceSelectableTerm = "Cyverex.Schema.InstanceSelectable";
    private const string DirectSelectableTerm = "Cyverex.Schema.DirectSelectable";
    private const string SearchExpandableTerm = "Cyverex.Schema.SearchExpandable";
    private const string InstanceExpandableTerm = "Cyverex.Schema.InstanceExpandable";
    private const string DirectExpandableTerm = "Cyverex.Schema.DirectExpandable";

    /// <summary>
    /// Builds the whole list eagerly before returning it. An entity with no groups, or a group with
    /// no properties, adds nothing, and empty input gives an empty list. Throws if a group carries
    /// a category outside the six named values.
    /// </summary>
    internal static IEnumerable<IEdmVocabularyAnnotation> Convert(IEnumerable<EntitySetResult> entities)
    {
        List<IEdmVocabularyAnnotation> results = new();
        foreach (EntitySetResult entity in entities)
        {
            // One stub type per entity, shared as the declaring type of all its properties across
            // every group.
            EdmEntityTypeStub entityType = new()
            {
                Name = entity.TypeName,
                Namespace = entity.TypeNamespace
            };

            foreach (PropertyResultGroup group in entity.GetPropertyGroups())
            {
                foreach (PropertyResult property in group.GetProperties())
                {
                    IEdmProperty source;
                    if (property.IsNavigation)
                    {
                        // A navigation property's type is a nullable reference to its own
                        // declaring entity type, not to its target.
                        source = new EdmNavigationPropertyStub
                        {
                            Name = property.Name,
                            DeclaringType = entityType,
                            PropertyKind = EdmPropertyKind.Navigation,
                            Type = new EdmEntityTypeReference(entityType, true)
                        };
                    }
                    else
                    {
                        // Structural properties are typed as nullable string whatever their real
                        // type, since PropertyResult carries no type information.
                        source = new EdmStructuralPropertyStub
                        {
                            Name = property.Name,
                            DeclaringType = entityType,
                            PropertyKind = EdmPropertyKind.Structural,
                            Type = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true)
                        };
                    }

                    // The value is true only when the test succeeded and no exception was
                    // recorded: a result from the AddTestSuccess overload that takes an exception
                    // has TestSuccess true and HasError true, so it becomes false.
                    results.Add(new EdmVocabularyAnnotation
                    (
                        source,
                        new BooleanTermStub { FullName = GetTermName(group.Category) },
                        new EdmBooleanConstant(property.TestSuccess && !property.HasError)
                    ));
                }
            }
        }

        return results;

        // Maps each category to its term; an undefined value, such as a Category cast from 6,
        // throws NotSupportedException with "6" as its message.
        static string GetTermName(Category category)
        {
            return category switch
            {
                Category.SearchSelectable => SearchSelectableTerm,
                Category.InstanceSelectable => InstanceSelectableTerm,
                Category.DirectSelectable => DirectSelectableTerm,
                Category.SearchExpandable => SearchExpandableTerm,
                Category.InstanceExpandable => InstanceExpandableTerm,
                Category.DirectExpandable => DirectExpandableTerm,
                _ => throw new NotSupportedException(category.ToString()),
            };
        }
    }

    /// <summary>
    /// Minimal entity type identified only by namespace and name, with no key, no base type and no
    /// declared properties.
    /// </summary>
    private class EdmEntityTypeStub : IEdmSchemaType, IEdmEntityType
    {
        public EdmSchemaElementKind SchemaElementKind => EdmSchemaElementKind.TypeDefinition;

        public string Namespace { get; set; } = null!;

        public string Name { get; set; } = null!;

        public EdmTypeKind TypeKind => EdmTypeKind.Entity;

        public bool IsAbstract => false;

        public bool IsOpen => false;

        public IEdmStructuredType? BaseType => null;

        public IEnumerable<IEdmProperty> DeclaredProperties => Array.Empty<IEdmProperty>();

        public bool HasStream => false;

        public IEnumerable<IEdmStructuralProperty> DeclaredKey => Array.Empty<IEdmStructuralProperty>();

        /// <summary>
        /// Property lookup is unsupported, so any EDM code that resolves properties through this
        /// type will throw.
        /// </summary>
        public IEdmProperty? FindProperty(string name)
        {
            throw new NotSupportedException();
        }
    }

    private class EdmStructuralPropertyStub : IEdmStructuralProperty
    {
        public EdmPropertyKind PropertyKind { get; set; }

        public IEdmTypeReference Type { get; set; } = null!;

        public IEdmStructuredType DeclaringType { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string? DefaultValueString { get; set; }
    }

    private class EdmNavigationPropertyStub : IEdmNavigationProperty
    {
        public EdmPropertyKind PropertyKind { get; set; }

        public IEdmTypeReference Type { get; set; } = null!;

        public IEdmStructuredType DeclaringType { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string? DefaultValueString { get; set; }

        public IEdmNavigationProperty? Partner => null;

        public EdmOnDeleteAction OnDelete => EdmOnDeleteAction.None;

        public bool ContainsTarget { get; set; } = false;

        public IEdmReferentialConstraint? ReferentialConstraint => null;
    }

    /// <summary>
    /// Term whose type is a non-nullable boolean and which applies to properties; its namespace and
    /// name are filled in by setting FullName.
    /// </summary>
    private class BooleanTermStub : IEdmTerm
    {
        public BooleanTermStub()
        {
            Type = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Boolean), false);
        }

        public IEdmTypeReference Type { get; }

        public string AppliesTo => "Property";

        public string DefaultValue => null!;

        public EdmSchemaElementKind SchemaElementKind => EdmSchemaElementKind.Term;

        public string Namespace { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string FullName
        {
            get => $"{Namespace}.{Name}";
            // Splits at the last dot, so "Cyverex.Schema.SearchSelectable" gives namespace
            // "Cyverex.Schema" and name "SearchSelectable". With no dot, or a trailing dot, the
            // missing part is null.
            set
            {
                int index = value.LastIndexOf('.');
                Namespace = index >= 0 ? value[..index] : null!;
                Name = index >= 0 && (index + 1) < value.Length ? value[(index + 1)..] : null!;
            }
        }
    }
}
