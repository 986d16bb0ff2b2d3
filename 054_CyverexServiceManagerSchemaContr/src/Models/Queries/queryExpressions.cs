using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents the base clase for all the query expression types.
    /// </summary>
    public abstract class queryExpression : GraphObject
    {
        /// <summary>
        /// The base constructor sets the type name first; a derived constructor runs afterwards and
        /// overwrites it with its own name.
        /// </summary>
        public queryExpression()
        {
            // nameof keeps the string in step with the class name if the class is renamed. An
            // instance is never left with this value, because the class is abstract and every
            // concrete subclass sets its own name.
            this.objectType = $"cyverex.graph.{nameof(queryExpression)}";
        }


        /// <summary>
        /// Gets the type of the current queryExpression instance.
        /// </summary>
        /// <value>
        /// The type of the current queryExpression instance.
        /// </value>
        [Required]
        [System]
        public string objectType
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents a logical statement that can be used as a condition part of a where clause on a query criteria.
    /// </summary>
    /// <seealso cref="queryExpression"/>
    public class logicalExpression : queryExpression
    {
        /// <summary>
        /// objectType is assigned after the base constructor has already set it, so the last
        /// assignment wins. Here that gives "cyverex.graph.logicalExpression".
        /// </summary>
        public logicalExpression()
        {
            // Subclasses of logicalExpression must set objectType again in their own constructor,
            // or they will report this class's name.
            this.objectType = $"cyverex.graph.{nameof(logicalExpression)}";
        }


        /// <summary>
        /// Gets or sets the logical operator.
        /// </summary>
        /// <value>
        /// The logical operator.
        /// </value>
        public logicalOperator @operator
        {
            get
            {
                return GetMember<logicalOperator>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the logical expressions operands.
        /// </summary>
        /// <value>
        /// The logical expressions.
        /// </value>
        public queryExpression[] operands
        {
            get
            {
                return GetMember<queryExpression[]>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the predefined conditions which can be combined into a logical expression.
    /// </summary>
    /// <seealso cref="GraphObject"/>
    public class commonConditions : GraphObject
    {
    }
}
