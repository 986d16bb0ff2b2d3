/*
 * Rewrites an OData URI-parser query tree so that one property on a target structured type, or on
 * any type derived from it, is renamed or removed. Each Visit override rebuilds its node by
 * calling Accept with this same visitor on the node's children, so the rename rule reaches every
 * nested level. Leaf nodes such as constants, range-variable references, parameter aliases and
 * search terms are returned as they are. The four property-access visits first call IsRemovedProp
 * and then GetReplacedName, and any match sets IsUpdated. IsUpdated only ever changes to true, so
 * one instance keeps the flag across every tree it visits.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using System.Linq;

namespace Cyverex.ServiceManager.Provider.Query;

/// <summary>
/// Rebuilds a filter tree, renaming references to originalName on the given type (or a subtype) to
/// desiredName. When desiredName is null, each such reference becomes a null constant, or an empty
/// collection constant where a collection is required. The input tree is never modified; each Visit
/// returns a new or shared node.
/// </summary>
public class NodeReplaceVisitor(string originalName, string desiredName, IEdmStructuredType type) : QueryNodeVisitor<QueryNode>
{
    private readonly string originalName = originalName;
    private readonly string desiredName = desiredName;
    /// <summary>
    /// The source type a property access must equal or derive from before its name is compared;
    /// accesses on unrelated types are never touched.
    /// </summary>
    private readonly IEdmStructuredType targerType = type;

    /// <summary>
    /// Tells the caller whether any rename or removal happened; the returned tree is made of new
    /// node objects even when this stays false.
    /// </summary>
    public bool IsUpdated { get; private set; }

    public override QueryNode Visit(AllNode node)
    {
        // Range variables are carried over unchanged; only Source and Body are rewritten, and a
        // null Source or Body stays unset on the new node.
        var newNode = new AllNode(node.RangeVariables, node.CurrentRangeVariable);
        if (node.Source != null)
            newNode.Source = (CollectionNode)node.Source.Accept(this);
        if (node.Body != null)
            newNode.Body = (SingleValueNode)node.Body.Accept(this);

        return newNode;
    }

    public override QueryNode Visit(AnyNode node)
    {
        // Same rebuild as for AllNode: only Source and Body are visited.
        var newNode = new AnyNode(node.RangeVariables, node.CurrentRangeVariable);
        if (node.Source != null)
            newNode.Source = (CollectionNode)node.Source.Accept(this);
        if (node.Body != null)
            newNode.Body = (SingleValueNode)node.Body.Accept(this);

        return newNode;
    }

    public override QueryNode Visit(BinaryOperatorNode node)
    {
        // The casts hold after a removal because a removed single-valued property becomes
        // ConstantNode(null), which is still a SingleValueNode; for example, with desiredName
        // null, "Old eq 5" becomes "null eq 5".
        return new BinaryOperatorNode(node.OperatorKind,
            (SingleValueNode)node.Left.Accept(this), (SingleValueNode)node.Right.Accept(this));
    }

    public override QueryNode Visit(InNode node)
    {
        // The right side must stay a CollectionNode, which is why removed collection properties
        // turn into CollectionConstantNode rather than a null constant.
        return new InNode((SingleValueNode)node.Left.Accept(this),
            (CollectionNode)node.Right.Accept(this));
    }

    public override QueryNode Visit(CollectionFunctionCallNode node)
    {
        // Parameters are rewritten in order, and a null Source stays null through the conditional
        // access.
        return new CollectionFunctionCallNode(node.Name,
            node.Functions,
            node.Parameters.Select(p => p.Accept(this)).ToArray(),
            node.CollectionType,
            node.Source?.Accept(this));
    }

    public override QueryNode Visit(CollectionNavigationNode node)
    {
        // The navigation property itself is never renamed; only its source subtree is visited, and
        // a node without a source is returned as is.
        if (node.Source != null)
        {
            var source = (SingleResourceNode)node.Source.Accept(this);
            var navProp = node.NavigationProperty;
            var bindingPath = node.BindingPath;

            // A missing binding path is replaced by a one-segment path made of the navigation
            // property's name before the node is rebuilt.
            if (bindingPath == null)
                bindingPath =
                    new EdmPathExpression(node.NavigationProperty.Name);

            return new CollectionNavigationNode(
                source, navProp, bindingPath);
        }

        return node;
    }

    public override QueryNode Visit(CollectionOpenPropertyAccessNode node)
    {
        var sourceType = node.Source?.TypeReference?.Definition as IEdmStructuredType;
        // The removal check must come before GetReplacedName. With a null desired name,
        // GetReplacedName returns null, and the node would otherwise be rebuilt unchanged instead
        // of becoming a constant.
        if (IsRemovedProp(node.Name, sourceType))
        {
            IsUpdated = true;
            // A removed collection property becomes an empty collection constant, and its source
            // subtree is dropped unvisited. The parent node therefore still receives a collection.
            return new CollectionConstantNode(System.Array.Empty<object>(), "[]",
                EdmCoreModel.GetCollection(EdmCoreModel.Instance.GetUntyped()));
        }

        // A non-null result here always means a rename, because the removal case has already
        // returned above.
        var replaced = GetReplacedName(node.Name, sourceType);
        if (replaced != null)
        {
            IsUpdated = true;
            // If the source type declares a property under the new name, the access becomes a
            // typed CollectionPropertyAccessNode; otherwise it stays an open access under the new
            // name, e.g. "Tags" renamed to an undeclared "Labels".
            if (sourceType != null)
            {
                var fixedNode = ((IEdmStructuredType)node.Source.TypeReference.Definition).FindProperty(replaced);
                if (fixedNode != null)
                    return new CollectionPropertyAccessNode((SingleValueNode)node.Source.Accept(this), fixedNode);
            }

            return new CollectionOpenPropertyAccessNode((SingleValueNode)node.Source.Accept(this), replaced);
        }

        // No match: the name is kept, but the source is still visited because it may itself
        // contain a matching property access.
        return new CollectionOpenPropertyAccessNode(
            (SingleValueNode)node.Source.Accept(this), node.Name);
    }

    public override QueryNode Visit(CollectionComplexNode node)
    {
        return new CollectionComplexNode((SingleResourceNode)node.Source.Accept(this), node.Property);
    }

    public override QueryNode Visit(CollectionPropertyAccessNode node)
    {
        var sourceType = node.Source?.TypeReference?.Definition as IEdmStructuredType;
        // Unlike the open-property case, the empty collection keeps the declared item type of the
        // removed property.
        if (IsRemovedProp(node.Property.Name, sourceType))
        {
            IsUpdated = true;
            return new CollectionConstantNode(System.Array.Empty<object>(), "[]",
                EdmCoreModel.GetCollection(node.ItemType));
        }

        var replaced = GetReplacedName(node.Property.Name, sourceType);
        if (replaced != null)
        {
            IsUpdated = true;
            if (sourceType != null)
            {
                // Same choice as for open collections: a declared property under the new name
                // gives typed access, otherwise an open access keeps the new name.
                var fixedNode = ((IEdmStructuredType)node.Source.TypeReference.Definition).FindProperty(replaced);
                if (fixedNode != null)
                    return new CollectionPropertyAccessNode((SingleValueNode)node.Source.Accept(this), fixedNode);
            }

            return new CollectionOpenPropertyAccessNode((SingleValueNode)node.Source.Accept(this), replaced);
        }

        return new CollectionPropertyAccessNode(
            (SingleValueNode)node.Source.Accept(this), node.Property);
    }

    public override QueryNode Visit(ConstantNode node)
    {
        // Constants hold no property references, so the same instance is shared between the input
        // tree and the result.
        return node;
    }

    public override QueryNode Visit(CollectionConstantNode node)
    {
        return node;
    }

    public override QueryNode Visit(ConvertNode node)
    {
        return new ConvertNode((SingleValueNode)node.Source.Accept(this), node.TypeReference);
    }

    public override QueryNode Visit(CollectionResourceCastNode node)
    {
        // The item type of the cast is kept; only the cast's source is rewritten.
        return new CollectionResourceCastNode(
            (CollectionResourceNode)node.Source.Accept(this), (IEdmStructuredType)node.ItemType.Definition);
    }

    public override QueryNode Visit(CollectionResourceFunctionCallNode node)
    {
        // Rebuilt like the other function calls, with the navigation source passed on as an entity
        // set.
        return new CollectionResourceFunctionCallNode(node.Name,
            node.Functions,
            node.Parameters.Select(p => p.Accept(this)).ToArray(),
            node.CollectionType,
            (IEdmEntitySetBase)node.NavigationSource,
            node.Source?.Accept(this));
    }

    public override QueryNode Visit(ResourceRangeVariableReferenceNode node)
    {
        // Range-variable references name no property, so they are shared unchanged.
        return node;
    }

    public override QueryNode Visit(NamedFunctionParameterNode node)
    {
        // A null parameter value stays null.
        return new NamedFunctionParameterNode(node.Name, node.Value?.Accept(this));
    }

    public override QueryNode Visit(NonResourceRangeVariableReferenceNode node)
    {
        return node;
    }

    public override QueryNode Visit(ParameterAliasNode node)
    {
        return node;
    }

    public override QueryNode Visit(SearchTermNode node)
    {
        return node;
    }

    public override QueryNode Visit(SingleResourceCastNode node)
    {
        // Only the source is rewritten; the target type of the cast stays the same, and a cast
        // without a source is returned as is.
        if (node.Source != null)
        {
            return new SingleResourceCastNode((SingleResourceNode)node.Source.Accept(this),
                (IEdmStructuredType)node.TypeReference.Definition);
        }

        return node;
    }

    public override QueryNode Visit(SingleResourceFunctionCallNode node)
    {
        return new SingleResourceFunctionCallNode(node.Name,
            node.Functions,
            node.Parameters.Select(p => p.Accept(this)).ToArray(),
            node.StructuredTypeReference,
            node.NavigationSource,
            node.Source?.Accept(this));
    }

    public override QueryNode Visit(SingleNavigationNode node)
    {
        // Handled like the collection navigation case: only the source is visited, and a missing
        // binding path is built from the property name.
        if (node.Source != null)
        {
            var source = (SingleResourceNode)node.Source.Accept(this);
            var navProp = node.NavigationProperty;
            var bindingPath = node.BindingPath;

            if (bindingPath == null)
                bindingPath =
                    new EdmPathExpression(node.NavigationProperty.Name);

            return new SingleNavigationNode(
                source,
                navProp,
                bindingPath);
        }

        return node;
    }

    public override QueryNode Visit(SingleValueFunctionCallNode node)
    {
        // The source is visited before the parameters, and both are rewritten before the new call
        // node is built.
        var source = node.Source?.Accept(this);
        var parameters = node.Parameters.Select(p => p.Accept(this)).ToArray();
        return new SingleValueFunctionCallNode(node.Name,
            node.Functions,
            parameters,
            node.TypeReference,
            source);
    }

    public override QueryNode Visit(SingleValueOpenPropertyAccessNode node)
    {
        var sourceType = node.Source?.TypeReference?.Definition as IEdmStructuredType;
        // An open single-valued property that is removed becomes an untyped null constant.
        if (IsRemovedProp(node.Name, sourceType))
        {
            IsUpdated = true;
            return new ConstantNode(null);
        }

        var replaced = GetReplacedName(node.Name, sourceType);
        if (replaced != null)
        {
            IsUpdated = true;
            // A declared property under the new name turns the open access into a typed
            // SingleValuePropertyAccessNode.
            if (sourceType != null)
            {
                var fixedNode = ((IEdmStructuredType)node.Source.TypeReference.Definition).FindProperty(replaced);
                if (fixedNode != null)
                    return new SingleValuePropertyAccessNode((SingleValueNode)node.Source.Accept(this), fixedNode);
            }

            return new SingleValueOpenPropertyAccessNode((SingleValueNode)node.Source.Accept(this), replaced);
        }

        return new SingleValueOpenPropertyAccessNode(
            (SingleValueNode)node.Source.Accept(this), node.Name);
    }

    public override QueryNode Visit(SingleValuePropertyAccessNode node)
    {
        var sourceType = node.Source?.TypeReference?.Definition as IEdmStructuredType;
        // A removed declared property also becomes ConstantNode(null), so comparisons against it
        // keep a valid single-valued operand.
        if (IsRemovedProp(node.Property.Name, sourceType))
        {
            IsUpdated = true;
            return new ConstantNode(null);
        }

        var replaced = GetReplacedName(node.Property.Name, sourceType);
        if (replaced != null)
        {
            IsUpdated = true;
            if (sourceType != null)
            {
                var fixedNode = ((IEdmStructuredType)node.Source.TypeReference.Definition).FindProperty(replaced);
                if (fixedNode != null)
                    return new SingleValuePropertyAccessNode((SingleValueNode)node.Source.Accept(this), fixedNode);
            }

            // If the new name is not declared on the source type, the typed access is rebuilt as
            // an open access under that name.
            return new SingleValueOpenPropertyAccessNode((SingleValueNode)node.Source.Accept(this), replaced);
        }

        return new SingleValuePropertyAccessNode(
            (SingleValueNode)node.Source.Accept(this), node.Property);
    }

    public override QueryNode Visit(SingleComplexNode node)
    {
        // The complex property is never renamed here; only its source path is rewritten.
        return new SingleComplexNode((SingleResourceNode)node.Source.Accept(this), node.Property);
    }

    public override QueryNode Visit(UnaryOperatorNode node)
    {
        return new UnaryOperatorNode(node.OperatorKind,
            (SingleValueNode)node.Operand.Accept(this));
    }

    public override QueryNode Visit(CountNode node)
    {
        // Counting a removed collection property counts the empty constant that replaced it.
        return new CountNode((CollectionNode)node.Source.Accept(this));
    }

    /// <summary>
    /// Returns desiredName on a match, which may be null; null therefore means either "no match" or
    /// "removal", which is why callers check IsRemovedProp first. Example: originalName "Status",
    /// desiredName "State", property "status" on a derived type gives "State".
    /// </summary>
    private string GetReplacedName(string propName, IEdmStructuredType type)
    {
        if (type == null)
            return null;

        if (!type.IsEqualOrDerivedFrom(targerType))
            return null;

        if (originalName.Equals(propName,
            System.StringComparison.OrdinalIgnoreCase))
        {
            return desiredName;
        }

        return null;
    }

    /// <summary>
    /// True only when the name matches, ignoring case, and desiredName is null; an access whose
    /// source has no structured type never matches.
    /// </summary>
    private bool IsRemovedProp(string propName, IEdmStructuredType type)
    {
        if (type == null)
            return false;

        if (!type.IsEqualOrDerivedFrom(targerType))
            return false;

        return originalName.Equals(propName,
            System.StringComparison.OrdinalIgnoreCase) && desiredName == null;
    }
}
