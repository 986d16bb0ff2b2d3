using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a retention merged result.
    /// </summary>
    /// <seealso cref="object"/>
    public class RetentionResult
    {
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public IEnumerable<RetentionResultItem> Items { get; set; }

        /// <summary>
        /// Gets an empty retention result.
        /// </summary>
        /// <value>The empty.</value>
        public static RetentionResult Empty => new RetentionResult
        {
            Items = Enumerable.Empty<RetentionResultItem>()
        };


        /// <summary>
        /// Appends the specified right.
        /// </summary>
        /// <param name="right">The right.</param>
        public void Append(RetentionResult right)
        {
            // A null or empty right side leaves this result untouched, including leaving a null
            // Items as null.
            if (right.Items?.Any() == true)
            {
                // Works on a copy so that Items is replaced once at the end rather than mutating a
                // possibly shared sequence.
                var list = Items?.ToList() ?? new List<RetentionResultItem>();

                foreach (var rightItem in right.Items)
                {
                    // Items are merged by the pair of table and object type; right items with the
                    // same pair fold into the first match.
                    var leftItem = list
                        .FirstOrDefault(p => p.Table == rightItem.Table && p.ObjectType == rightItem.ObjectType);

                    if (leftItem != null)
                    {
                        // Adds the right counts into the existing left item object, so that object
                        // is changed in place.
                        leftItem.Append(rightItem);
                    }
                    else
                    {
                        // The right item object itself is added, not a copy, so later appends into
                        // it also change it in the source result.
                        list.Add(rightItem);
                    }
                }

                Items = list;
            }
        }
    }
}
