/*
 * Wraps a parsed OData orderby clause as a linked chain of sort keys and caches each node's text
 * in Value and PropertyName. The public constructor builds the chain recursively from the clause.
 * TryAdd appends a key, while ReplaceProperty and ReplaceProperties rewrite property references
 * through a node visitor and can split one key into several. After such changes the affected head
 * calls Translate, because Value covers the node and every node after it.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryOrder : IQueryOrder
    {
        #region Constructors

        /// <summary>
        /// The tail is built and translated first. The recursion follows the clause's ThenBy links
        /// to the end.
        /// </summary>
        public QueryOrder(OrderByClause clause)
        {
            Expression = clause.Expression;
            Direction = clause.Direction;
            if (clause.ThenBy != null)
            {
                ThenBy = new QueryOrder(clause.ThenBy);
            }
            Translate();
        }

        /// <summary>
        /// Builds a node without translating it, so callers link its tail and then call Translate
        /// themselves.
        /// </summary>
        private QueryOrder(SingleValueNode expression, OrderByDirection direction)
        {
            Expression = expression;
            Direction = direction;
        }

        #endregion

        #region Properties

        public SingleValueNode Expression { get; private set; }
        public OrderByDirection Direction { get; private set; }
        public string PropertyName { get; private set; }
        public IQueryOrder ThenBy { get; private set; }
        public string Value { get; private set; }

        #endregion

        #region Methods

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Appends a key only when this head sorts by a plain property access, and the new key
        /// reads the given property from the same source. Returns false for any other expression,
        /// or when the last node is not a QueryOrder.
        /// </summary>
        public bool TryAdd(IEdmProperty property, OrderByDirection direction)
        {
            //Simple path
            SingleValuePropertyAccessNode childNode;
            if ((childNode = Expression as SingleValuePropertyAccessNode) != null)
            {
                //Get last order
                IQueryOrder cursor = this;
                while (cursor.ThenBy != null)
                {
                    cursor = cursor.ThenBy;
                }

                if (cursor is QueryOrder lastOrder)
                {
                    QueryOrder newOrder = new(new SingleValuePropertyAccessNode(childNode.Source, property), direction);
                    newOrder.Translate();
                    lastOrder.ThenBy = newOrder;
                    // Only the new node and the head are retranslated, and the head's Value now
                    // ends with the added key.
                    Translate();
                    return true;
                }
            }

            return false;
        }

        public bool ReplaceProperty(string original, string desired, IEdmStructuredType type)
        {
            NodeReplaceVisitor visitor = new(original, desired, type);
            // The null constant is only a fallback, and it is kept only when the visitor reports a
            // change.
            SingleValueNode newExpression = Expression.Accept(visitor) as SingleValueNode ?? new ConstantNode(null);
            if (visitor.IsUpdated)
            {
                Expression = newExpression;
            }

            bool thenByUpdated = false;
            if (ThenBy != null)
            {
               thenByUpdated = ThenBy.ReplaceProperty(original, desired, type);
            }

            // Value includes the tail's text, so this order is translated once, after the tail has
            // been rewritten.
            if (visitor.IsUpdated || thenByUpdated)
            {
                Translate();
            }

            return visitor.IsUpdated || thenByUpdated;
        }

        public bool ReplaceProperties(string original, string[] desired, IEdmStructuredType type)
        {
            if (desired == null || !desired.Any())
            {
                return false;
            }

            // A single name needs no splitting, so the plain replacement is used.
            if (desired.Length == 1)
            {
                return ReplaceProperty(original, desired.First(), type);
            }

            List<SingleValueNode> expressions = new();
            foreach (var item in desired)
            {
                NodeReplaceVisitor visitor = new(original, item, type);
                SingleValueNode newExpression = Expression.Accept(visitor) as SingleValueNode ?? new ConstantNode(null);
                if (visitor.IsUpdated)
                {
                    expressions.Add(newExpression);
                }
                else
                {
                    // Stops at the first name that does not rewrite the expression. If the first
                    // name fails, the list stays empty and this node keeps its expression.
                    break;
                }
            }
            bool thenByUpdated = false;
            if (ThenBy != null)
            {
                // The tail is rewritten before the new nodes are spliced in, so the added nodes
                // are not processed a second time.
                thenByUpdated = ThenBy.ReplaceProperties(original, desired, type);
            }

            // The head takes the first rewritten expression, and each further expression becomes a
            // new node with the head's direction. The original tail follows the last new node. For
            // example, a descending head with tail Id and rewritten expressions A and B gives A
            // desc,B desc,Id.
            if (expressions.Any())
            {
                Expression = expressions.First();
                var lastOrder = ThenBy;
                QueryOrder addedOrder = this;
                foreach (var expr in expressions.Skip(1))
                {
                    QueryOrder added = new(expr, Direction);
                    addedOrder.ThenBy = added;
                    addedOrder = added;
                }
                addedOrder.ThenBy = lastOrder;
                QueryOrder cursorOrder = this;
                // Retranslates each node from the head through the old tail and stops at the first
                // node that is not a QueryOrder.
                while (cursorOrder != null)
                {
                    cursorOrder.Translate();
                    cursorOrder = cursorOrder.ThenBy as QueryOrder;
                }
            }
            else if (thenByUpdated)
            {
                Translate();
            }

            return expressions.Any() || thenByUpdated;
        }

        /// <summary>
        /// Recurses along the whole tail, so a node sorting descending by Name with an ascending
        /// tail on Id yields Name desc,Id.
        /// </summary>
        private string TranslateWithDirection()
        {
            string text = TranslateExpression();

            if (Direction == OrderByDirection.Descending)
            {
                text += " desc";
            }

            if (ThenBy == null)
            {
                return text;
            }

            return text + "," + ((QueryOrder)ThenBy).TranslateWithDirection();
        }

        private string TranslateExpression()
        {
            return new Visitors.TextNodeVisitor(false).
                TranslateNode(Expression);
        }

        private void Translate()
        {
            Value = TranslateWithDirection();
            // PropertyName holds only this node's expression text, with no direction and no tail.
            PropertyName = TranslateExpression();
        } 

        #endregion
    }
}
