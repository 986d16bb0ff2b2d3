namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// The filter option
    /// </summary>
    public class FilterOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOption"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public FilterOption(string value) : base("$filter", value)
        {

        }
    }
}
