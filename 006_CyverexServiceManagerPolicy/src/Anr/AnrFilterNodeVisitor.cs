/*
 * Rewrites an OData filter tree so that each comparison against an open property called Anr
 * (matched without regard to case) becomes one comparison per chosen property of the same source,
 * and those comparisons are joined with OR. Rewriting happens only on the operands of binary
 * operators, which it reaches through TranslateAnrNodes, recursing into nested and/or branches.
 * Convert nodes are replaced by their visited source, and every other node kind is returned as is.
 * For each type, the chosen properties are those annotated with ANRSet true, or else a property
 * named "name", and they are cached for the life of the visitor. Changed reports to the caller
 * whether any Anr operand was found.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using MoreLinq.Extensions;
using System.Collections.Generic;
using System.Linq;


namespace Cyverex.ServiceManager.Policy.Anr
{
    public sealed class AnrFilterNodeVisitor : QueryNodeVisitor<QueryNode>
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Maps each type, as returned by AsElementType, to its chosen properties. Types for which
        /// nothing is found are also stored, with an empty list, so the schema is queried once per
        /// type per visitor instance.
        /// </summary>
        private readonly Dictionary<IEdmType, IEnumerable<IEdmProperty>> anrAttributes = new();

        public AnrFilterNodeVisitor(
            ILog logger,
            ISchema schema,
            IAnnotationService annotationService)
        {
            EnsureThat.EnsureArg.IsNotNull(logger);
            EnsureThat.EnsureArg.IsNotNull(schema);

            this.logger = logger;
            this.schema = schema;
            this.annotationService = annotationService;
        }

        /// <summary>
        /// Set to true as soon as either operand of any visited binary node is an Anr reference. It
        /// is never reset, so a visitor reports on everything it has visited.
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// These node kinds are returned unchanged, so an Anr reference nested inside an any, a
        /// unary operator or a function call is not rewritten.
        /// </summary>
        public override QueryNode Visit(AnyNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(SingleComplexNode node)
        {
            return node;
        }

        public override QueryNode Visit(CollectionPropertyAccessNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(NonResourceRangeVariableReferenceNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(UnaryOperatorNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(BinaryOperatorNode nodeIn)
        {
            // Both operands are passed through SkipConvertNodes before the Anr check, because
            // IsAnr only recognises a bare open property node.
            var left = nodeIn.Left.SkipConvertNodes();
            var right = nodeIn.Right.SkipConvertNodes();

            // expand Anr node into a list in case its used as LHS or RHS
            var leftNodes = new List<QueryNode>();
            // Each list receives either the expanded property nodes, when that side is Anr, or a
            // single visited node, when it is not.
            bool conditionL = this.TranslateAnrNodes(left, leftNodes);

            var rightNodes = new List<QueryNode>();
            bool conditionR = this.TranslateAnrNodes(right, rightNodes);

            if (conditionL || conditionR)
            {
                this.Changed = true;
            }

            // When both sides are Anr, the two lists must be the same length; otherwise the
            // original node is kept.
            if (conditionL && conditionR && (leftNodes.Count != rightNodes.Count))
            {
                this.logger.WarnFormat("Left node list count doesn't match right node list count. {0}-{1}",
                    leftNodes.Count, rightNodes.Count);
                return nodeIn;
            }

            // An empty list means the Anr type has no annotated properties and no "name" property,
            // so there is nothing to compare against and the node is left as it was.
            if (leftNodes.Count == 0)
            {
                this.logger.WarnFormat("Left node list empty");
                return nodeIn;
            }

            if (rightNodes.Count == 0)
            {
                this.logger.WarnFormat("Right node list empty");
                return nodeIn;
            }

            // Using the constant keys 1 and 1 makes the join a cross product. For example, Anr eq
            // 'x' with properties [name, mail] on the left and ['x'] on the right gives name eq
            // 'x' and mail eq 'x'. A node with no Anr side gives one pair and is rebuilt around
            // its visited operands.
            var output = leftNodes.Join(
                rightNodes,
                _ => 1,
                _ => 1,
                (l, r) => new BinaryOperatorNode(nodeIn.OperatorKind, (SingleValueNode)l, (SingleValueNode)r))
                .ToList();

            // group by or to avoid exponential explosion
            while (output.Count > 1)
            {
                // Each pass combines neighbours (0,1), (2,3) and so on with Or, which roughly
                // halves the list and builds a balanced tree instead of a chain. For example, 5
                // nodes become 3, then 2, then 1.
                var temp = new List<BinaryOperatorNode>();
                int i;
                for (i = 1; i < output.Count; i += 2)
                {
                    temp.Add(
                        new BinaryOperatorNode(
                            BinaryOperatorKind.Or,
                            output[i - 1],
                            output[i]));
                }

                // The loop exits with i equal to Count only when Count is odd. In that case the
                // unpaired last node is carried into the next pass unchanged.
                if (output.Count == i)
                {
                    temp.Add(output[output.Count - 1]);
                }

                output = temp;
            }

            if (output.Count == 1)
            {
                return output[0];
            }

            return nodeIn;
        }

        /// <summary>
        /// Checks to see if a node anr and add all subsequent properties as arguments
        /// </summary>
        /// <param name="node"></param>
        /// <param name="resultNodes"></param>
        /// <returns></returns>
        private bool TranslateAnrNodes(SingleValueNode node, List<QueryNode> resultNodes)
        {
            bool result = false;

            if (this.IsAnr(node))
            {
                var propertyNode = (SingleValueOpenPropertyAccessNode)node;
                IEdmType typeIn = propertyNode.Source.TypeReference.Definition;

                var anrProperties = this.GetAnrPropertiesByType(typeIn);
                // Each new access node reuses the Anr node's own Source, so the expanded
                // properties are read from the same instance the filter referred to.
                resultNodes.AddRange(anrProperties.Select(l => new SingleValuePropertyAccessNode(propertyNode.Source, l)));
                result = true;
            }
            else
            {
                // A non-Anr operand is visited recursively, which is how Anr references inside
                // nested and/or expressions get rewritten.
                resultNodes.Add(node.Accept(this));
            }

            return result;
        }

        public override QueryNode Visit(SingleValuePropertyAccessNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(SingleValueOpenPropertyAccessNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(ConstantNode nodeIn)
        {
            return nodeIn;
        }

        public override QueryNode Visit(ConvertNode nodeIn)
        {
            // Returns the visited source instead of the convert node, so the conversion is dropped
            // from the rewritten tree.
            return nodeIn.Source.Accept(this);
        }

        public override QueryNode Visit(SingleValueFunctionCallNode nodeIn)
        {
            return nodeIn;
        }

        private bool IsAnr(QueryNode nodeIn)
        {
            if (nodeIn is SingleValueOpenPropertyAccessNode)
            {
                string upper = ((SingleValueOpenPropertyAccessNode)nodeIn)?.Name;

                // The comparison ignores case, so "anr" and "ANR" also match. A node with a null
                // Name does not match.
                return string.Compare(upper, "Anr", true) == 0;
            }

            return false;
        }

        private IEnumerable<IEdmProperty> GetAnrPropertiesByType(IEdmType edmType)
        {
            // The cache key is the result of AsElementType, so both lookup and storage use that
            // type and not the type that was passed in.
            var structuredType = edmType.AsElementType();
            if (!this.anrAttributes.TryGetValue(structuredType, out var props))
            {
                var temp = new List<IEdmProperty>();

                if (structuredType.TypeKind == EdmTypeKind.Entity)
                {
                    var type = (IEdmEntityType)structuredType;

                    foreach (var prop in this.schema.GetProperties(type))
                    {
                        var anr = this.annotationService.GetPropertyAnnotation(prop, Constants.ShortTerms.ANRSet);
                        // Only an annotation whose ANRSet value is exactly true selects the
                        // property. A missing annotation or a null or false value does not.
                        if (anr?.Get<bool?>(Constants.ShortTerms.ANRSet) == true)
                        {
                            temp.Add(prop);
                        }
                    }

                    // The fallback applies only when no property is annotated, and it compares the
                    // name with case-sensitive equality.
                    if (temp.Count == 0)
                    {
                        var prop = this.schema.GetProperties(type).FirstOrDefault(l => l.Name == "name");
                        if (prop != null)
                        {
                            temp.Add(prop);
                        }
                    }
                }
                else if (structuredType.TypeKind == EdmTypeKind.Complex)
                {
                    // Complex types follow the same selection and fallback rules as entity types.
                    // Any other type kind ends up with an empty list.
                    var type = (IEdmComplexType)structuredType;

                    foreach (var prop in this.schema.GetProperties(type))
                    {
                        var anr = this.annotationService.GetPropertyAnnotation(prop, Constants.ShortTerms.ANRSet);
                        if (anr?.Get<bool?>(Constants.ShortTerms.ANRSet) == true)
                        {
                            temp.Add(prop);
                        }
                    }

                    if (temp.Count == 0)
                    {
                        var prop = this.schema.GetProperties(type).FirstOrDefault(l => l.Name == "name");
                        if (prop != null)
                        {
                            temp.Add(prop);
                        }
                    }
                }

                // The list is stored even when empty, so later lookups for this type skip the
                // schema and annotation calls.
                this.anrAttributes.Add(structuredType, temp);
                props = temp;
            }

            return props;
        }
    }
}
