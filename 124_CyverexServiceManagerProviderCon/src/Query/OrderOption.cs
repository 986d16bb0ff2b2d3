using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Order pros/value
    /// </summary>
    public class OrderValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderValue"/> class.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="direction">The direction.</param>
        public OrderValue(string property, orderByDirection direction = default)
        {
            Property = property;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderValue"/> class.
        /// </summary>
        /// <param name="property">The property.</param>
        public OrderValue(string property)
        {
            // A "Name DESC" style string is split into property and direction. Anything else
            // becomes the property name with the default direction.
            var result = TryParse(property);
            if (result is not null)
            {
                Property = result.Property;
                Direction = result.Direction;
            }
            else
            {
                Property = property;
                Direction = default;
            }
        }

        /// <summary>
        /// Tries the parse.
        /// </summary>
        /// <param name="expression">The expression.</param>
        public static OrderValue? TryParse(string expression)
        {
            // Parsing succeeds only for exactly one space between two tokens, with the second
            // token accepted by Is against "DESC" or "ASC". "a  desc" (two spaces) or "a" alone
            // returns null.
            string[] expressionTokens = expression.Split(" ");
            if (expressionTokens.Length == 2)
            {
                orderByDirection direction;
                var operatorTok = expressionTokens.LastOrDefault();
                if (operatorTok.Is("DESC"))
                    direction = orderByDirection.descending;
                else if (operatorTok.Is("ASC"))
                    direction = orderByDirection.ascending;
                else
                    return null;

                return new OrderValue(expressionTokens.First(), direction);
            }

            return null;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Property { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public orderByDirection Direction { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Every direction other than the zero value is written as " DESC". Example: Property
            // "Name" with Desc gives "Name DESC".
            return $"{Property}{(Direction == 0 ? " ASC" : " DESC")}";
        }
    }

    /// <summary>
    /// Order expression option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class OrderOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderOption"/> class.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="ascending">Ascending if <c>true</c>, otherwise descending</param>
        public OrderOption(string property, bool ascending) : base("$orderby", property + (ascending ? " ASC" : " DESC"))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderOption" /> class.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="direction">The direction.</param>
        public OrderOption(string property, orderByDirection direction) :
            this(property, direction == orderByDirection.ascending)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="OrderOption" /> class.
        /// </summary>
        /// <param name="values">The values.</param>
        public OrderOption(IEnumerable<OrderValue> values) :
            base("$orderby", string.Join(", ", values.Select(n => n.ToString())))
        {
        }
            /// <summary>
            /// Initializes a new instance of the <see cref="OrderOption" /> class.
            /// </summary>
            /// <param name="value">The value.</param>
            public OrderOption(string value) : base("$orderby", value)
        {
        }
    }
}
