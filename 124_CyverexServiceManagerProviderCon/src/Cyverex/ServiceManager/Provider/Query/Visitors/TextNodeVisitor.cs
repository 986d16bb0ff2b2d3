/*
 * Turns a parsed OData query node tree back into OData expression text, using a visitor that
 * returns one string per node. TranslateNode dispatches through node.Accept, and each Visit
 * override translates its child nodes by calling back into it, then joins the results with OData
 * syntax such as "/", "any(...)", operator keywords or call parentheses. Property paths,
 * navigation paths and free function calls all go through three virtual hooks, so a subclass can
 * change how paths and calls are written. The only state is the constant-escaping flag set at
 * construction. Binary expressions get parentheses from a priority table, so the text keeps the
 * tree's grouping.
 */
using System;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;
using System.Collections.Generic;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;


namespace Cyverex.ServiceManager.Provider.Query.Visitors;

public class TextNodeVisitor : QueryNodeVisitor<string> {
    /// <summary>
    /// When true, string constants are rebuilt from their value, quoted and passed through
    /// UriHelper.EscapeValue, instead of reusing the literal text the parser recorded.
    /// </summary>
    private bool escapeContants;

    public TextNodeVisitor(bool escapeContants = false) {
        this.escapeContants = escapeContants;
    }

    /// <summary>
    /// This is the recursion point for every Visit method: children are translated here, so a
    /// subclass's overrides apply at every depth. A null node is rejected by EnsureArg before
    /// dispatch.
    /// </summary>
    public string TranslateNode(QueryNode node) {
        EnsureArg.IsNotNull(node);
        return node.Accept(this);
    }

    public override string Visit(AllNode node) {
        EnsureArg.IsNotNull(node);
        // Renders the lambda form, e.g. Tags/all(t:t eq 'x'), with the range variable name written
        // before the colon.
        return $"{TranslateNode(node.Source)}/all({node.CurrentRangeVariable.Name}:{TranslateNode(node.Body)})";
    }

    public override string Visit(AnyNode node) {
        EnsureArg.IsNotNull(node);
        // A bare "any()" parses to a node with no range variable and a constant body, so it is
        // written back without a lambda, e.g. "Tags/any()".
        if (node.CurrentRangeVariable == null && node.Body.Kind == QueryNodeKind.Constant) {
            return TranslateNode(node.Source) + "/any()";
        }

        return $"{TranslateNode(node.Source)}/any({node.CurrentRangeVariable.Name}:{TranslateNode(node.Body)})";
    }

    public override string Visit(BinaryOperatorNode node) {
        EnsureArg.IsNotNull(node);

        // Convert wrappers are skipped only for the kind and priority checks below, so a nested
        // operator hidden under a cast still gets its parentheses. The text itself comes from the
        // original nodes, whose ConvertNode visit adds nothing.
        SingleValueNode leftNode = node.Left.SkipConvertNodes();
        SingleValueNode rightNode = node.Right.SkipConvertNodes();

        // Example: the left child "a or b" has priority 1 under And at priority 2; since 1 < 2 the
        // result is "(a or b) and c". An equal-priority left child stays bare, so a left-nested "a
        // sub b sub c" prints flat.
        string left = TranslateNode(node.Left);
        // A child with lower priority needs parentheses, e.g. (a or b) and c; on the right, equal
        // priority needs them too, so a right-nested "a sub (b sub c)" keeps its grouping.
        if (leftNode.Kind == QueryNodeKind.BinaryOperator &&
            GetBinaryOperatorPriority(((BinaryOperatorNode)leftNode).OperatorKind) <
            GetBinaryOperatorPriority(node.OperatorKind)) {
            left = "(" + left + ")";
        }

        string right = TranslateNode(node.Right);
        // Example: the right child "b mul c" has priority 5 under Add at priority 4; since 5 <= 4
        // is false the result is "a add b mul c", with no parentheses.
        if (rightNode.Kind == QueryNodeKind.BinaryOperator &&
            GetBinaryOperatorPriority(((BinaryOperatorNode)rightNode).OperatorKind) <=
            GetBinaryOperatorPriority(node.OperatorKind)) {
            right = "(" + right + ")";
        }

        return $"{left} {BinaryOperatorNodeToString(node.OperatorKind)} {right}";
    }

    public override string Visit(InNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateNode(node.Left) + " in " + TranslateNode(node.Right);
    }

    public override string Visit(CountNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateNode(node.Source) + "/$count";
    }

    public override string Visit(CollectionNavigationNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateNavigationProperty(node.Source, node.NavigationProperty.Name, node.NavigationSource);
    }

    public override string Visit(CollectionPropertyAccessNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Property.Name, node.Property.DeclaringType);
    }

    public override string Visit(CollectionComplexNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Property.Name, node.Property.DeclaringType);
    }

    public override string Visit(ConstantNode node) {
        EnsureArg.IsNotNull(node);

        // When the flag is off, or the value is not a string, any non-null value falls back to the
        // parser's literal text. A null value always gives the keyword null.
        if (escapeContants && node.Value != null && node.Value is string) {
            return "'" + UriHelper.EscapeValue(node.Value as string) + "'";
        }

        if (node.Value != null) {
            return node.LiteralText;
        }

        return "null";
    }

    public override string Visit(CollectionConstantNode node) {
        EnsureArg.IsNotNull(node);
        // Null or empty literal text is written as the keyword null.
        if (!string.IsNullOrEmpty(node.LiteralText)) {
            return node.LiteralText;
        }

        return "null";
    }

    public override string Visit(ConvertNode node) {
        EnsureArg.IsNotNull(node);
        // Only the source is written, so a conversion inserted by the parser leaves no trace in
        // the output text.
        return TranslateNode(node.Source);
    }

    public override string Visit(CollectionResourceCastNode node) {
        EnsureArg.IsNotNull(node);
        // The cast becomes a path segment: the text of the item type definition is appended to the
        // source. The declaring type passed on is null.
        string sourceString = TranslateProperty(node.Source, node.ItemStructuredType.Definition.ToString(), null);
        return sourceString;
    }

    public override string Visit(ResourceRangeVariableReferenceNode node) {
        EnsureArg.IsNotNull(node);
        // "$it" is the implicit range variable for the query root. It renders as empty so that
        // TranslateProperty writes "Name" rather than "$it/Name".
        return node.Name == "$it" ? string.Empty : node.Name;
    }

    public override string Visit(NonResourceRangeVariableReferenceNode node) {
        EnsureArg.IsNotNull(node);
        return node.Name;
    }

    public override string Visit(SingleResourceCastNode node) {
        EnsureArg.IsNotNull(node);
        string sourceString = TranslateProperty(node.Source, node.StructuredTypeReference.Definition.ToString(), null);
        return sourceString;
    }

    public override string Visit(SingleNavigationNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateNavigationProperty(node.Source, node.NavigationProperty.Name, node.NavigationSource);
    }

    public override string Visit(SingleResourceFunctionCallNode node) {
        EnsureArg.IsNotNull(node);
        // With no source this is a free call written as name(args), e.g. contains(Name,'x'). With
        // a source it is written as a path segment on that source, and its parameters are not
        // written.
        return node.Source == null
            ? TranslateFunction(node.Name, node.Parameters)
            : TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(SingleValueFunctionCallNode node) {
        EnsureArg.IsNotNull(node);
        return node.Source == null
            ? TranslateFunction(node.Name, node.Parameters)
            : TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(CollectionFunctionCallNode node) {
        EnsureArg.IsNotNull(node);
        return node.Source == null
            ? TranslateFunction(node.Name, node.Parameters)
            : TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(CollectionResourceFunctionCallNode node) {
        EnsureArg.IsNotNull(node);
        return node.Source == null
            ? TranslateFunction(node.Name, node.Parameters)
            : TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(SingleValueOpenPropertyAccessNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(CollectionOpenPropertyAccessNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Name, null);
    }

    public override string Visit(SingleValuePropertyAccessNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Property.Name, node.Property?.DeclaringType);
    }

    public override string Visit(SingleComplexNode node) {
        EnsureArg.IsNotNull(node);
        return TranslateProperty(node.Source, node.Property.Name, node.Property?.DeclaringType);
    }

    public override string Visit(ParameterAliasNode node) {
        EnsureArg.IsNotNull(node);
        return node.Alias;
    }

    public override string Visit(NamedFunctionParameterNode node) {
        EnsureArg.IsNotNull(node);
        // Written as name=value, with the value translated recursively.
        return node.Name + "=" + TranslateNode(node.Value);
    }

    public override string Visit(SearchTermNode node) {
        EnsureArg.IsNotNull(node);
        // The keywords AND, OR and NOT, matched without regard to case, pass through bare. Every
        // other term is wrapped in double quotes, so blue becomes "blue".
        if (string.Equals(node.Text, "AND", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(node.Text, "OR", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(node.Text, "NOT", StringComparison.OrdinalIgnoreCase)) {
            return node.Text;
        }

        return "\"" + node.Text + "\"";
    }

    public override string Visit(UnaryOperatorNode node) {
        EnsureArg.IsNotNull(node);

        string unaryOperator = null;

        // Operator kinds other than Negate and Not leave the operator null, and concatenating null
        // adds nothing, so only the operand text appears.
        switch (node.OperatorKind) {
            case UnaryOperatorKind.Negate:
                unaryOperator = "-";
                break;
            case UnaryOperatorKind.Not:
                unaryOperator = "not";
                break;
        }

        // Constants and search terms take a space, as in "not true" or "- 5". Any other operand is
        // parenthesised, as in "not(contains(Name,'x'))", so the operand's own operators keep
        // their grouping.
        if (node.Operand.Kind == QueryNodeKind.Constant || node.Operand.Kind == QueryNodeKind.SearchTerm) {
            return unaryOperator + " " + TranslateNode(node.Operand);
        }

        return unaryOperator + "(" + TranslateNode(node.Operand) + ")";
    }

    /// <summary>
    /// An empty source, such as the "$it" root, yields the bare property name; otherwise the result
    /// is "source/name", e.g. "Address/City". The declaringType argument is not used here but is
    /// passed to overrides.
    /// </summary>
    protected virtual string TranslateProperty(QueryNode sourceNode, string edmPropertyName,
        IEdmStructuredType declaringType) {
        EnsureArg.IsNotNull(sourceNode);
        string source = TranslateNode(sourceNode);
        return string.IsNullOrEmpty(source) ? edmPropertyName : source + "/" + edmPropertyName;
    }

    /// <summary>
    /// Joins paths the same way as TranslateProperty; the navigationSource argument is not used
    /// here but is passed to overrides.
    /// </summary>
    protected virtual string TranslateNavigationProperty(QueryNode sourceNode, string edmPropertyName,
        IEdmNavigationSource navigationSource) {
        EnsureArg.IsNotNull(sourceNode);
        string source = TranslateNode(sourceNode);
        return string.IsNullOrEmpty(source) ? edmPropertyName : source + "/" + edmPropertyName;
    }

    protected virtual string TranslateFunction(string functionName, IEnumerable<QueryNode> argumentNodes) {
        EnsureArg.IsNotNull(functionName);
        // The arguments are joined with commas, with no comma before the first one: Name and 'x'
        // give "contains(Name,'x')", and no arguments give "now()".
        string translation = string.Empty;

        foreach (var arg in argumentNodes)
            translation += (string.IsNullOrEmpty(translation) ? null : ",") + TranslateNode(arg);

        return functionName + "(" + translation + ")";
    }


    /// <summary>
    /// Maps each operator kind to its OData keyword; any kind not listed returns null.
    /// </summary>
    protected string BinaryOperatorNodeToString(BinaryOperatorKind operatorKind) {
        switch (operatorKind) {
            case BinaryOperatorKind.Has:
                return "has";
            case BinaryOperatorKind.Equal:
                return "eq";
            case BinaryOperatorKind.NotEqual:
                return "ne";
            case BinaryOperatorKind.GreaterThan:
                return "gt";
            case BinaryOperatorKind.GreaterThanOrEqual:
                return "ge";
            case BinaryOperatorKind.LessThan:
                return "lt";
            case BinaryOperatorKind.LessThanOrEqual:
                return "le";
            case BinaryOperatorKind.And:
                return "and";
            case BinaryOperatorKind.Or:
                return "or";
            case BinaryOperatorKind.Add:
                return "add";
            case BinaryOperatorKind.Subtract:
                return "sub";
            case BinaryOperatorKind.Multiply:
                return "mul";
            case BinaryOperatorKind.Divide:
                return "div";
            case BinaryOperatorKind.Modulo:
                return "mod";
        }

        return null;
    }

    /// <summary>
    /// A higher number binds more tightly, from Or at 1 up to Has at 6. Unlisted kinds get -1, so
    /// as a child under any listed operator they are always parenthesised.
    /// </summary>
    protected static int GetBinaryOperatorPriority(BinaryOperatorKind operatorKind) {
        switch (operatorKind) {
            case BinaryOperatorKind.Or:
                return 1;
            case BinaryOperatorKind.And:
                return 2;
            case BinaryOperatorKind.Equal:
            case BinaryOperatorKind.NotEqual:
            case BinaryOperatorKind.GreaterThan:
            case BinaryOperatorKind.GreaterThanOrEqual:
            case BinaryOperatorKind.LessThan:
            case BinaryOperatorKind.LessThanOrEqual:
                return 3;
            case BinaryOperatorKind.Add:
            case BinaryOperatorKind.Subtract:
                return 4;
            case BinaryOperatorKind.Multiply:
            case BinaryOperatorKind.Divide:
            case BinaryOperatorKind.Modulo:
                return 5;
            case BinaryOperatorKind.Has:
                return 6;
        }

        return -1;
    }
}
