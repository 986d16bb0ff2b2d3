namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Query Option
    /// </summary>
    public class QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryOption"/> class.
        /// </summary>
        /// <param name="name">The q name.</param>
        /// <param name="value">The q value.</param>
        public QueryOption(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryOption"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public QueryOption(string name)
        {
            // Value stays null here; derived types either set it themselves or override it.
            Name = name;
        }

        /// <summary>
        /// Q name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Q value
        /// </summary>
        public virtual string? Value { get; protected set; }

        /// <summary>
        /// Gets the string tag in custom format
        /// </summary>
        public override string ToString()
        {
            // Example: name "$top" and value "10" give "$top=10". A null value gives "$top=".
            return $"{Name}={Value}";
        }
    }
}
