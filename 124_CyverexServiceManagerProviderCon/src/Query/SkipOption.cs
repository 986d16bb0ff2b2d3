namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Skip option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class SkipOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkipOption"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public SkipOption(int value) : base("$skip", value.ToString())
        {
            // The number is kept as an int so callers avoid parsing the string Value back.
            SkipValue = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public int SkipValue { get; }
    }
}
