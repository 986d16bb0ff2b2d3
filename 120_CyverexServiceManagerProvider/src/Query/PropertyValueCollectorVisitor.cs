/*
 * Renders an OData filter tree as text through the base text visitor, and records each property it
 * meets as a FilterPropValue. Every translated property is first recorded with an Undefined
 * operator. The equality handler and the startswith/endswith/contains handler then compare the
 * list count before and after translating their operands. When exactly one entry was added, they
 * fill in its operator and constant value. The list only grows, so results are read from
 * CollectedProps after the visitor has run over the whole filter.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Query
{
    public sealed class PropertyValueCollectorVisitor : Visitors.TextNodeVisitor
    {
        /// <summary>
        /// Shared by every handler. Entries are changed in place after TranslateProperty appends
        /// them, so the order of appends matters.
        /// </summary>
        private readonly List<Contracts.Models.FilterPropValue> collected = new();
        private bool unaryOperatorInProgress = false;

        public PropertyValueCollectorVisitor() : base(true) { }

        /// <summary>
        /// Hands out the live list rather than a copy, so it reflects any later visits.
        /// </summary>
        public IEnumerable<Contracts.Models.FilterPropValue> CollectedProps => collected;

        public override string Visit(Microsoft.OData.UriParser.UnaryOperatorNode node)
        {
            // The flag stays set around the base visit, so each property translated beneath this
            // node is recorded with UnaryOperatorApplied true. For example, in not(Name eq 'x')
            // the Name entry gets the flag.
            unaryOperatorInProgress = true;

            var ret = base.Visit(node);

            unaryOperatorInProgress = false;

            return ret;
        }

        /// <summary>
        /// Only the shape property eq constant, with conversions stripped, is handled here. Every
        /// other shape goes to the base translation at the end.
        /// </summary>
        public override string Visit(Microsoft.OData.UriParser.BinaryOperatorNode node)
        {
            var open = node.Left.SkipConvertNodes();
            var value = node.Right.SkipConvertNodes();

            if (open is Microsoft.OData.UriParser.SingleValuePropertyAccessNode left)
            {
                if (left.Property?.Name is not null)
                {
                    if (value is Microsoft.OData.UriParser.ConstantNode right)
                    {
                        if (node.OperatorKind == Microsoft.OData.UriParser.BinaryOperatorKind.Equal)
                        {
                            // Counting before and after the operand translation isolates the entry
                            // that TranslateProperty adds. For example, Name eq 'x' raises the
                            // count from 0 to 1, so the new last entry gets Equals and 'x'.
                            var collectedBefore = collected.Count;
                            var left2 = TranslateNode(node.Left);
                            var right2 = TranslateNode(node.Right);

                            if (collectedBefore + 1 == collected.Count)
                            {
                                var col = collected.LastOrDefault();

                                if ((col is not null) && (col.Operator == Contracts.Models.FilterOperator.Undefined))
                                {
                                    col.Operator = Contracts.Models.FilterOperator.Equals;
                                    // A constant that is not a string, such as 5, leaves Value
                                    // null because the as cast yields null.
                                    col.Value = right.Value as string;
                                }
                            }

                            if ((open.Kind == Microsoft.OData.UriParser.QueryNodeKind.BinaryOperator) &&
                                (GetBinaryOperatorPriority(((Microsoft.OData.UriParser.BinaryOperatorNode)open).OperatorKind) < GetBinaryOperatorPriority(node.OperatorKind)))
                            {
                                left2 = $"({left2})";
                            }

                            if ((value.Kind == Microsoft.OData.UriParser.QueryNodeKind.BinaryOperator) &&
                                (GetBinaryOperatorPriority(((Microsoft.OData.UriParser.BinaryOperatorNode)value).OperatorKind) < GetBinaryOperatorPriority(node.OperatorKind)))
                            {
                                right2 = $"({right2})";
                            }

                            return $"{left2} {BinaryOperatorNodeToString(node.OperatorKind)} {right2}";
                        }
                    }
                }
            }

            return base.Visit(node);
        }

        protected override string TranslateFunction(string functionName, IEnumerable<Microsoft.OData.UriParser.QueryNode> argumentNodes)
        {
            Contracts.Models.FilterOperator op = Contracts.Models.FilterOperator.Undefined;

            // The names are compared case-insensitively. Any other function keeps Undefined and is
            // rendered by the base class without updating entries.
            if (string.Compare(functionName, "startswith", true) == 0) op = Contracts.Models.FilterOperator.StartsWith;
            else if (string.Compare(functionName, "endswith", true) == 0) op = Contracts.Models.FilterOperator.EndsWith;
            else if (string.Compare(functionName, "contains", true) == 0) op = Contracts.Models.FilterOperator.Contains;

            var collectedBefore = collected.Count;

            if ((op != Contracts.Models.FilterOperator.Undefined) && (argumentNodes is not null) && (argumentNodes.Count() == 2))
            {
                // Only a constant second argument, as in startswith(Name,'ab'), is recorded here.
                // A property or expression in that position falls through to the base.
                if (argumentNodes.Last().SkipConvertNodes() is Microsoft.OData.UriParser.ConstantNode val)
                {
                    var ret = $"{functionName}({TranslateNode(argumentNodes.First())},{TranslateNode(argumentNodes.Last())})";

                    var collect = collected.LastOrDefault();

                    // If the first argument added no entry or more than one, nothing is updated
                    // and those entries stay Undefined.
                    if (collectedBefore + 1 == collected.Count)
                    {
                        collect!.Value = val.Value as string;
                        collect.Operator = op;
                    }

                    return ret;
                }
            }

            return base.TranslateFunction(functionName, argumentNodes);
        }

        protected override string TranslateProperty(Microsoft.OData.UriParser.QueryNode sourceNode, string edmPropertyName, Microsoft.OData.Edm.IEdmStructuredType declaringType)
        {
            // Each property the base class renders passes through here, so each one appends
            // exactly one entry.
            var ret = base.TranslateProperty(sourceNode, edmPropertyName, declaringType);

            // PropertyName stores the rendered text returned by the base translation, together
            // with the declaring type.
            AddCollectedProperty(ret, declaringType);

            return ret;
        }

        private void AddCollectedProperty(string propName, Microsoft.OData.Edm.IEdmStructuredType declaringType)
        {
            collected.Add(new Contracts.Models.FilterPropValue()
            {
                Operator = Contracts.Models.FilterOperator.Undefined,
                PropertyName = propName,
                DeclaringType = declaringType,
                UnaryOperatorApplied = unaryOperatorInProgress
            });
        }
    }
}
