/*
 * Walks an OData filter tree and builds its text through the base text visitor, while recording
 * each property it translates as a CollectedValue. TranslateProperty appends an entry with an
 * Undefined operator. The equality and function handlers then check that their own translation
 * added exactly one entry, and fill in its operator and constant. Properties reached while a unary
 * operator is being visited are flagged through a field. Read CollectedProps after the visit to
 * get the entries in translation order.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Query.Visitors;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Alerting;

public sealed class PropertyValueCollectorVisitor : TextNodeVisitor
{
    /// <summary>
    /// Copied into each entry created while a unary operator's operand is being translated.
    /// </summary>
    private bool unaryOperatorInProgress;
    private readonly List<CollectedValue> collected = new();

    public PropertyValueCollectorVisitor()
        : base(false)
    {
    }

    /// <summary>
    /// Returns the live list rather than a copy, including any entries that no handler completed
    /// and so stayed Undefined.
    /// </summary>
    public IEnumerable<CollectedValue> CollectedProps
    {
        get { return collected; }
    }

    public override string Visit(UnaryOperatorNode node)
    {
        // Set before the base visit so that TranslateProperty calls inside the operand see it,
        // then cleared afterwards.
        unaryOperatorInProgress = true;
        var res = base.Visit(node);
        unaryOperatorInProgress = false;

        return res;
    }

    public override string Visit(BinaryOperatorNode node)
    {
        // Conversion wrappers are skipped so that a converted property compared with a constant
        // still matches the pattern.
        var left = node.Left.SkipConvertNodes();
        var right = node.Right.SkipConvertNodes();

        if (left is SingleValuePropertyAccessNode p)
        {
            if (p.Property?.Name != null)
            {
                if (right is ConstantNode constNode)
                {
                    if (node.OperatorKind == BinaryOperatorKind.Equal)
                    {
                        // Comparing the count before and after translation shows how many
                        // properties this comparison added; only a single new entry that is still
                        // Undefined is completed.
                        var tempCount = collected.Count;
                        string leftNode = TranslateNode(node.Left);
                        string rightNode = TranslateNode(node.Right);

                        if (tempCount + 1 == collected.Count)
                        {
                            var newProp = collected.LastOrDefault();
                            if (newProp != null && newProp.Operator == FilterOperator.Undefined)
                            {
                                newProp.Operator = FilterOperator.Equals;
                                // A non-string constant leaves Value null because of the as cast.
                                newProp.Value = constNode.Value as string;
                            }
                        }

                        if (left.Kind == QueryNodeKind.BinaryOperator && GetBinaryOperatorPriority(((BinaryOperatorNode)left).OperatorKind) < GetBinaryOperatorPriority(node.OperatorKind))
                        {
                            leftNode = "(" + leftNode + ")";
                        }

                        if (right.Kind == QueryNodeKind.BinaryOperator && GetBinaryOperatorPriority(((BinaryOperatorNode)right).OperatorKind) < GetBinaryOperatorPriority(node.OperatorKind))
                        {
                            rightNode = "(" + rightNode + ")";
                        }

                        return leftNode + " " + BinaryOperatorNodeToString(node.OperatorKind) + " " + rightNode;
                    }
                }
            }
        }

        // Any other operator or operand shape falls back to the base translation.
        return base.Visit(node);
    }

    protected override string TranslateFunction(string functionName, IEnumerable<QueryNode> argumentNodes)
    {
        var op = FilterOperator.Unsupported;

        // Names match case-insensitively; any other name stays Unsupported and goes to the base
        // translation.
        if (string.Compare(functionName, "startswith", true) == 0)
        {
            op = FilterOperator.StartsWith;
        }
        else if (string.Compare(functionName, "endswith", true) == 0)
        {
            op = FilterOperator.EndsWith;
        }
        else if (string.Compare(functionName, "contains", true) == 0)
        {
            op = FilterOperator.Contains;
        }

        var tempCount = collected.Count;

        // Only two-argument calls whose last argument is a constant are recorded; for example,
        // startswith(Name, 'ab') gives Name, StartsWith, ab.
        if (op != FilterOperator.Unsupported && argumentNodes != null && argumentNodes.Count() == 2)
        {
            if (argumentNodes.Last().SkipConvertNodes() is ConstantNode constNode)
            {
                string firstArg = TranslateNode(argumentNodes.First());
                string secondArg = TranslateNode(argumentNodes.Last());

                var newProp = collected.LastOrDefault();

                // The entry is filled only when translating the arguments added exactly one
                // property.
                if (tempCount + 1 == collected.Count)
                {
                    newProp.Value = constNode.Value as string;
                    newProp.Operator = op;
                }

                return functionName + "(" + firstArg + ", " + secondArg + ")";
            }
        }

        return base.TranslateFunction(functionName, argumentNodes);
    }

    /// <summary>
    /// Each property translation passes through here and yields a new entry named by the translated
    /// text.
    /// </summary>
    protected override string TranslateProperty(QueryNode sourceNode, string edmPropertyName, IEdmStructuredType declaringType)
    {
        string res = base.TranslateProperty(sourceNode, edmPropertyName, declaringType);
        AddCollectedProperty(res, declaringType);
        return res;
    }

    private void AddCollectedProperty(string propName, IEdmStructuredType declaringType)
    {
        collected.Add(new CollectedValue() { Operator = FilterOperator.Undefined, PropertyName = propName, DeclaringType = declaringType, UnaryOperatorApplied = unaryOperatorInProgress });
    }
}
