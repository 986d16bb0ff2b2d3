namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// $delta option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class DeltaOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaOption"/> class.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public DeltaOption(bool value) : base("$delta", value.ToString())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaOption"/> class.
        /// </summary>
        public DeltaOption() : base("$delta", bool.TrueString)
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
