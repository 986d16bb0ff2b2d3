using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Query option holding multi value
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class MultiValuedOption : QueryOption
    {
        private HashSet<string> values;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiValuedOption"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="values">The values.</param>
        public MultiValuedOption(string name, IEnumerable<string> values) :
            base(name)
        {
            // Converting to a set drops duplicate values. Value joins them with commas, e.g.
            // ["a","b","a"] gives "a,b".
            this.values = values.ToHashSet<string>();
        }

        /// <summary>
        /// Add new value
        /// </summary>
        /// <param name="item">Value to add</param>
        public void Add(string item)
        {
            values.Add(item);
        }

        /// <summary>
        /// Add new values
        /// </summary>
        /// <param name="items">Values to add</param>
        public void AddRange(IEnumerable<string> items)
        {
            foreach (var item in items)
                values.Add(item);
        }

        /// <summary>
        /// Values
        /// </summary>
        public IEnumerable<string>? Values
        {
            get => values;
            // Assigning null stores null, and later Add, AddRange or Value calls then throw.
            set => values = value?.ToHashSet<string>();
        }

        /// <summary>
        /// Gets the string representation of the values
        /// </summary>
        public override string Value => string.Join(",", values);
    }
}
