namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Advanced search option
    /// </summary>
    public class AdvSearchOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdvSearchOption"/> class.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public AdvSearchOption(bool value) : base("$advancedSearch", value.ToString())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdvSearchOption"/> class.
        /// </summary>
        public AdvSearchOption() : base("$advancedSearch", bool.TrueString)
        {
        }

        /// <summary>
        /// Determines whether this instance is turned on.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is turned on; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTurnedOn =>
            bool.TryParse(Value, out var result) && result;
    }
}
