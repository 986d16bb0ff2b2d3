/*
 * Decides whether two schema elements are equal and computes the added, removed and updated
 * entries between two property lists. Structured types, enums, operations, terms and annotations
 * go through CompareElements, which hands both objects to the injected graph comparator and passes
 * this instance as its filter. As the filter, it skips the six property names set up in the
 * constructor, and CheckChange marks every reported change as ignored. Property lists are matched
 * by name, and CompareProperty decides whether a matched pair was updated. The private helpers for
 * enum members, operation parameters and string arrays treat null and empty as equal.
 */
using Ensure.That;
using log4net;

using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Services;

namespace Cyverex.ServiceManager.Schema;

public class SchemaComparer
    : ISchemaComparer, IComparatorFilter
{
    #region Fields

    private readonly ILog                      logger;
    private readonly IGraphComparator          graphComparator;
    /// <summary>
    /// Property names the comparator is told to skip, matched case-insensitively, so
    /// "CreatedDateTime" counts as "createdDateTime".
    /// </summary>
    private readonly HashSet<string>           ignoredProps;

    #endregion Fields

    #region Constructors

    public SchemaComparer(
        ILog logger,
        IGraphComparator graphComparator
        )
    {
        this.logger = logger;
        this.graphComparator = graphComparator;

        ignoredProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "objectType",
            "fullName",
            "createdDateTime",
            "lastModifiedDateTime",
            "builtIn",
            "persistentId",
        };
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Each wrapper's type string is used only when neither element reports an object type of its
    /// own.
    /// </summary>
    public Boolean CompareStructuredTypes(Contracts.Models.Schema.structuredType left, Contracts.Models.Schema.structuredType right)
        => CompareElements(left, right, "cyverex.graph.structuredType");

    public Boolean CompareEnums(Contracts.Models.Schema.enumType left, Contracts.Models.Schema.enumType right)
        => CompareElements(left, right, "cyverex.graph.enumType");

    public Boolean CompareOperations(Contracts.Models.Schema.schemaOperation left, Contracts.Models.Schema.schemaOperation right)
        => CompareElements(left, right, "cyverex.graph.schemaOperation");

    public Boolean CompareTerms(Contracts.Models.Schema.schemaTerm left, Contracts.Models.Schema.schemaTerm right)
        => CompareElements(left, right, "cyverex.graph.schemaTerm");

    /// <summary>
    /// Checks the shared fields first, then the field specific to the subtype of left; the graph
    /// comparator is not used here.
    /// </summary>
    public Boolean CompareProperty(Contracts.Models.Schema.schemaProperty left, Contracts.Models.Schema.schemaProperty right)
    {
        if (left.declaringTypeId != right.declaringTypeId
            || left.implementingypeId != right.implementingypeId
            || left.collection != right.collection
            || left.derived != right.derived
            || left.name != right.name
            || left.type != right.type)
        {
            return false;
        }

        // If left is a structural property, right must be one too, and their default values must
        // match; structural against navigation gives false.
        if (left is structuralProperty leftStr)
        {
            if (!(right is structuralProperty rightStr))
            {
                return false;
            }

            return leftStr.defaultValue == rightStr.defaultValue
                ;
        }
        else if (left is navigationProperty leftNav)
        {
            if (!(right is navigationProperty rightNav))
            {
                return false;
            }

            return leftNav.containsTarget == rightNav.containsTarget
                ;
        }
        else
        {
            // Left is neither subtype, so the shared fields decide, whatever the type of right.
            return true;
        }
    }

    public Boolean CompareAnnotations(Contracts.Models.Schema.schemaAnnotation left, Contracts.Models.Schema.schemaAnnotation right)
        => CompareElements(left, right, "cyverex.graph.schemaAnnotation");

    /// <summary>
    /// Diffs by name, for example old [a, b] and new [b, c]: c is added, b goes to updated only if
    /// CompareProperty finds a difference, and a is removed.
    /// </summary>
    public PropertyDifference CompareProperties(Contracts.Models.Schema.schemaProperty[] old, Contracts.Models.Schema.schemaProperty[] @new)
    {
        var diff = new PropertyDifference
        {
            Added   = Array.Empty<schemaProperty>(),
            Removed = Array.Empty<schemaProperty>(),
            Updated = Array.Empty<schemaProperty>(),
        };

        // Both null or empty gives three empty arrays.
        if (old == null || old.Length == 0)
        {
            if (@new == null || @new.Length == 0)
            {
                return diff;
            }
        }

        if ((old == null || !old.Any()) && @new != null && @new.Any())
        {
            // The caller's array is stored directly, not copied.
            diff.Added = @new;
            return diff;
        }

        if ((@new == null || !@new.Any()) && old != null && old.Any())
        {
            diff.Removed = old;
            return diff;
        }

        var added = new List<schemaProperty>();
        var removed = new List<schemaProperty>();
        var updated = new List<schemaProperty>();

        // Check added / updated
        foreach (var prop in @new)
        {
            // The first old property with the same name is the match; names compare
            // case-sensitively.
            var oldProp = old.FirstOrDefault((item) => item.name == prop.name);

            if (oldProp == null)
            {
                added.Add(prop);
                continue;
            }

            // Updated holds the new version of the property, not the old one.
            if (!CompareProperty(prop, oldProp))
            {
                // Implies updated
                updated.Add(prop);
                continue;
            }
        }

        // Check removed
        if (@new.Length < old.Length
            || added.Any())
        {
            // This scan runs only when the new list is shorter or something was added; each old
            // property with no same-named new one is reported as removed.
            foreach (var prop in old)
            {
                var oldProp = @new.FirstOrDefault((item) => item.name == prop.name);

                if (oldProp == null)
                {
                    // Implies removed
                    removed.Add(prop);
                }
            }
        }

        diff.Added      = added.ToArray();
        diff.Removed    = removed.ToArray();
        diff.Updated    = updated.ToArray();

        return diff;
    }

    /// <summary>
    /// The type, change, path and collection flag are not consulted.
    /// </summary>
    public ChangeFilterResult CheckChange(Microsoft.OData.Edm.IEdmStructuredType objectType, GraphChange change, String path, Boolean collectionItem)
    {
        // Always skip
        return ChangeFilterResult.Ignored;
    }

    /// <summary>
    /// The object type is not consulted; only the property name decides.
    /// </summary>
    public Boolean IsIgnoredProperty(Microsoft.OData.Edm.IEdmStructuredType objectType, String propertyName)
        => ignoredProps.Contains(propertyName);

    /// <summary>
    /// Two elements count as equal when the graph comparator collects no changes, after this
    /// instance's filter has been applied.
    /// </summary>
    private Boolean CompareElements(Contracts.Models.entity left, Contracts.Models.entity right, String defaultObjectType)
    {
        // The right element's own type wins, then the left's, then the fallback passed by the
        // wrapper.
        var objectType = right.GetObjectType()
            ?? left.GetObjectType()
            ?? defaultObjectType
        ;

        var changes = graphComparator.CompareObjects(left, right, false, objectType, filter: this);

        return !changes.CollectedChanges.Any();
    }

    /// <summary>
    /// Null and empty count as equal, and the lengths must match. Members are looked up by name,
    /// not position, so [A=1, B=2] equals [B=2, A=1].
    /// </summary>
    private Boolean CompareEnumMembers(Contracts.Models.Schema.enumMember[] left, Contracts.Models.Schema.enumMember[] right)
    {
        if (left == null || !left.Any())
        {
            if (right == null || !right.Any())
            {
                return true;
            }
        }

        // Null against a non-empty array is unequal.
        if (left == null || right == null)
        {
            if (right != left)
            {
                return false;
            }
        }

        if (left.Length != right.Length)
        {
            return false;
        }

        foreach (var member in left)
        {
            var rightMember = right.FirstOrDefault((item) => item.name == member.name);
            if (rightMember == null)
            {
                return false;
            }

            if (rightMember.value != member.value)
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Unlike enum members, parameters compare by position, so the same parameters in a different
    /// order are unequal.
    /// </summary>
    private Boolean CompareOperationParams(Contracts.Models.Schema.schemaOperationParameter[] left, Contracts.Models.Schema.schemaOperationParameter[] right)
    {
        if (left == null || !left.Any())
        {
            if (right == null || !right.Any())
            {
                return true;
            }
        }

        if (left == null || right == null)
        {
            if (right != left)
            {
                return false;
            }
        }

        if (left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            if (left[i].optional != right[i].optional
                || left[i].name != right[i].name
                || left[i].type != right[i].type)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Null and empty are equal; otherwise both arrays need the same strings in the same order,
    /// with case-sensitive string equality.
    /// </summary>
    private Boolean CompareArrays(String[] left, String[] right)
    {
        if (left == null || !left.Any())
        {
            if (right == null || !right.Any())
            {
                return true;
            }
        }

        if (left == null || right == null)
        {
            if (right != left)
            {
                return false;
            }
        }

        return left.SequenceEqual(right);
    }

    #endregion Methods
}
