/*
 * Translates a parsed OData $filter expression tree into an LDAP filter string by visiting each
 * node and returning its text, with every comparison wrapped in its own parentheses. Callers start
 * at TranslateNode, which dispatches through Accept back into the matching Visit overload, so
 * nested nodes are translated recursively and combined by their parents. The processingProps stack
 * is the only state shared between visits: any() pushes the collection's attribute name so that
 * the lambda variable inside its body resolves to that attribute. Constants are formatted per EDM
 * kind, and a fixed set of functions maps to LDAP substring, bitwise or equality filters; anything
 * else throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.ActiveDirectory.LdapFilter;

sealed class ODataNodeToLdapVisitor : QueryNodeVisitor<string>
{
    private readonly ILog logger;
    /// <summary>
    /// Innermost entry is the attribute of the any() currently being translated; pushed and popped
    /// only by Visit(AnyNode).
    /// </summary>
    private readonly Stack<string> processingProps = new Stack<string>();

    public ODataNodeToLdapVisitor(ILog logger)
    {
        this.logger = logger;
    }

    public override string Visit(BinaryOperatorNode nodeIn)
    {
        // Convert wrappers are skipped only for the null-constant checks below; the operands
        // themselves are still translated from the original nodes.
        var right = nodeIn.Right.SkipConvertNodes();

        // A translated sub-filter already carries its own parentheses, so it is used as it is.
        string leftStr = TranslateNode(nodeIn.Left);
        string rightStr = TranslateNode(nodeIn.Right);

        if (nodeIn.OperatorKind == BinaryOperatorKind.Or ||
            nodeIn.OperatorKind == BinaryOperatorKind.And)
            return $"({BinaryOperatorNodeToString(nodeIn.OperatorKind, rightStr)}{leftStr}{rightStr})";

        // A non-null ne becomes a negated equality, e.g. name ne 'x' gives (!(name=x)). A ne null
        // comparison skips this branch and reaches the last return, where the null constant turns
        // into * and gives (name=*), a presence test.
        if (nodeIn.OperatorKind == BinaryOperatorKind.NotEqual &&
            !(right is ConstantNode constantRight && constantRight.Value == null))
            return $"(!({leftStr}{BinaryOperatorNodeToString(nodeIn.OperatorKind, rightStr)}{rightStr}))";

        // eq null becomes a negated presence test, e.g. (!(name=*)).
        if (nodeIn.OperatorKind == BinaryOperatorKind.Equal &&
            right is ConstantNode equalConstantRight &&
            equalConstantRight.Value == null)
            return $"(!({leftStr}{BinaryOperatorNodeToString(nodeIn.OperatorKind, rightStr)}{rightStr}))";

        // LDAP has only the inclusive comparisons, so a strict one also excludes the equal value.
        if (nodeIn.OperatorKind == BinaryOperatorKind.GreaterThan ||
            nodeIn.OperatorKind == BinaryOperatorKind.LessThan)
            return $"(&({leftStr}{BinaryOperatorNodeToString(nodeIn.OperatorKind, rightStr)}{rightStr})(!({leftStr}={rightStr})))";

        // Reached by ge, le and ne null.
        return $"({leftStr}{BinaryOperatorNodeToString(nodeIn.OperatorKind, rightStr)}{rightStr})";
    }

    public override string Visit(AnyNode node)
    {
        // The source is typically a collection property or navigation, which translates to its
        // attribute name.
        var prop = TranslateNode(node.Source);

        // Push before translating the body so range-variable references inside it resolve to this
        // attribute; pop afterwards so a sibling or outer expression sees the previous entry
        // again. Example: emails/any(e: e eq 'x') gives (emails=x).
        processingProps.Push(prop);
        var res = TranslateNode(node.Body);
        processingProps.Pop();
        return res;
    }

    public override string Visit(CollectionNavigationNode nodeIn)
    {
        var name = nodeIn.NavigationProperty.Name;
        return name;
    }

    public override string Visit(CollectionPropertyAccessNode nodeIn)
    {
        var name = TranslateProperty(nodeIn, nodeIn.Property.Name);
        return name;
    }

    public override string Visit(ConstantNode nodeIn) => TranslateValue(nodeIn);

    public override string Visit(ConvertNode nodeIn) => TranslateNode(nodeIn.Source);

    public override string Visit(UnaryOperatorNode nodeIn)
    {
        if (nodeIn.OperatorKind == UnaryOperatorKind.Not)
        {
            var operand = TranslateNode(nodeIn.Operand);
            // A translated comparison already starts with its own parenthesis; a bare operand gets
            // an extra pair so the result stays a valid LDAP filter.
            if (operand.StartsWith("("))
                return "(!" + operand + ")";
            else
                return "(!(" + operand + "))";
        }
        else
            throw new NotSupportedException();
    }

    public override string Visit(NamedFunctionParameterNode nodeIn)
    {
        return TranslateNode(nodeIn.Value);
    }

    public override string Visit(NonResourceRangeVariableReferenceNode nodeIn)
    {
        // Inside an any() body the lambda variable stands for the pushed attribute; outside one
        // its own name is used.
        if (processingProps.TryPeek(out var prop))
            return prop;
        else
            return nodeIn.Name;
    }

    public override string Visit(SingleValueFunctionCallNode nodeIn)
    {
        // Only unbound functions are handled; a function called on a source node is rejected.
        if (nodeIn.Source != null)
            throw new NotSupportedException();

        return TranslateFunction(nodeIn.Name, nodeIn.Parameters);
    }

    public override string Visit(SingleValueOpenPropertyAccessNode nodeIn)
    {
        return TranslateProperty(nodeIn, nodeIn.Name);
    }

    public override string Visit(SingleValuePropertyAccessNode nodeIn)
    {
        return TranslateProperty(nodeIn, nodeIn.Property.Name);
    }

    internal string TranslateNode(QueryNode node) => node.Accept(this);

    /// <summary>
    /// Equal and NotEqual share = because negation is added by Visit(BinaryOperatorNode); strict
    /// and inclusive comparisons share &gt;= and &lt;= for the same reason.
    /// </summary>
    private string BinaryOperatorNodeToString(BinaryOperatorKind operatorKind, string rightNode)
    {
        switch (operatorKind)
        {
        case BinaryOperatorKind.Equal:
        case BinaryOperatorKind.NotEqual:
            return "=";

        case BinaryOperatorKind.GreaterThan:
        case BinaryOperatorKind.GreaterThanOrEqual:
            return ">=";

        case BinaryOperatorKind.LessThan:
        case BinaryOperatorKind.LessThanOrEqual:
            return "<=";

        case BinaryOperatorKind.And:
            return "&";

        case BinaryOperatorKind.Or:
            return "|";

        default:
            return null;
        }
    }

    private string TranslateProperty(QueryNode node, string edmPropertyName)
    {
        return edmPropertyName.Trim();
    }

    private string TranslateValue(ConstantNode node)
    {
        if (node.Value == null)
            return "*";

        var kind = node.TypeReference.PrimitiveKind();

        if (kind == EdmPrimitiveTypeKind.Guid)
        {
            return LdapFilterUtils.GetGuidValue((Guid)node.Value);
        }
        else if (kind == EdmPrimitiveTypeKind.Binary)
        {
            return LdapFilterUtils.GetEscapedBinaryValue((byte[])node.Value);
        }
        else if (kind == EdmPrimitiveTypeKind.Date || kind == EdmPrimitiveTypeKind.DateTimeOffset)
        {
            if (node.Value is DateTimeOffset dto) // utc = +00:00
                return dto.UtcDateTime.ToString("yyyyMMddHHmmss") + ".Z";
            else if (node.Value is DateTime dt)
                return dt.ToUniversalTime().ToString("yyyyMMddHHmmss") + ".Z";
            else
                return node.Value.ToString(); // something wrong will happen anyway
        }
        else if (kind == EdmPrimitiveTypeKind.Boolean)
        {
            // A Boolean node’s Value must be a bool
            return node.Value
                .ToString()
                .ToUpper();
        }
        else if (kind == EdmPrimitiveTypeKind.String)
        {
            return LdapFilterUtils.EscapeStringValue(node.Value.ToString());
        }
        else
        {
            return node.Value.ToString();
        }
    }

    private string TranslateFunction(string functionName, IEnumerable<QueryNode> nodes)
    {
        // Each supported function takes exactly two arguments: the attribute first, the value
        // second.
        if (nodes.Count() != 2)
            throw new NotSupportedException();

        if (String.Compare(functionName, "startswith", /*ignoreCase*/true) == 0)
            return TranslateWildcardFunction("({0}={1}*)", nodes);

        if (String.Compare(functionName, "endswith", /*ignoreCase*/true) == 0)
            return TranslateWildcardFunction("({0}=*{1})", nodes);

        if (String.Compare(functionName, "contains", /*ignoreCase*/true) == 0)
            return TranslateWildcardFunction("({0}=*{1}*)", nodes);

        if (String.Compare(functionName, "band", /*ignoreCase*/true) == 0)
            return TranslateBitwiseFunction("({0}:1.2.840.113556.1.4.803:={1})", nodes);

        if (String.Compare(functionName, "bor", /*ignoreCase*/true) == 0)
            return TranslateBitwiseFunction("({0}:1.2.840.113556.1.4.804:={1})", nodes);

        if (String.Compare(functionName, "linkContains", /*ignoreCase*/true) == 0
            || String.Compare(functionName, "microsoft.ad.linkContains", /*ignoreCase*/true) == 0)
        {
            var first = TranslateNode(nodes.First());
            var second = TranslateNode(nodes.ElementAt(1));
            // The second argument is already in translated form; when that text parses as a Guid
            // it is replaced with the bind path that AdExtensions.ToBindPath builds for it.
            if (Guid.TryParse(second, out var guid))
            {
                second = Extensions.AdExtensions.ToBindPath(guid);
            }
            return $"({first}={second})";
        }

        if (String.Compare(functionName, "linksContains", /*ignoreCase*/true) == 0)
            // linksContains compares only exact matches
            return TranslateWildcardFunction("({0}={1})", nodes);

        throw new NotSupportedException();
    }

    private string TranslateWildcardFunction(string template, IEnumerable<QueryNode> nodes)
    {
        var prop = nodes.First().SkipConvertNodes();
        var value = nodes.ElementAt(1).SkipConvertNodes();

        // Checks are made on the unwrapped nodes, but translation below uses the originals, which
        // is equivalent because Visit(ConvertNode) simply translates its source.
        if (prop.Kind != QueryNodeKind.SingleValuePropertyAccess && prop.Kind != QueryNodeKind.SingleValueOpenPropertyAccess)
            throw new InvalidOperationException();

        if (value.Kind != QueryNodeKind.Constant)
            throw new InvalidOperationException();

        string propStr = TranslateNode(nodes.First());
        string valueStr = TranslateNode(nodes.ElementAt(1));

        return String.Format(template, propStr, valueStr);
    }

    private string TranslateBitwiseFunction(string template, IEnumerable<QueryNode> nodes)
    {
        var prop = nodes.First();
        // Unlike the wildcard path, only one Convert layer is removed here before the kind checks.
        if (prop.Kind == QueryNodeKind.Convert)
            prop = ((ConvertNode)prop).Source;

        var value = nodes.ElementAt(1);
        if (value.Kind == QueryNodeKind.Convert)
            value = ((ConvertNode)value).Source;

        if (prop.Kind != QueryNodeKind.SingleValuePropertyAccess && prop.Kind != QueryNodeKind.SingleValueOpenPropertyAccess)
            throw new InvalidOperationException();

        if (value.Kind != QueryNodeKind.Constant)
            throw new InvalidOperationException();

        string propStr = TranslateNode(nodes.First());
        string valueStr = TranslateNode(nodes.ElementAt(1));

        return String.Format(template, propStr, valueStr);
    }
}
