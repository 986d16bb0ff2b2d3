namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Top option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class TopOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TopOption"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public TopOption(int value) : base("$top", value.ToString())
        {
            // The number is kept as an int so callers avoid parsing the string Value back.
            IntValue = value;
        }

        /// <summary>
        /// Provider value in integer
        /// </summary>
        public int IntValue { get; }
    }
}
