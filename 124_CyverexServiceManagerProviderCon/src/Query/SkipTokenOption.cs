using System.Web;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// $SkipToken option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class SkipTokenOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkipTokenOption"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public SkipTokenOption(string? value) : base("$skiptoken")
        {
            // The token is URL-encoded once when stored, so ToString emits it ready for a query
            // string.
            Value = HttpUtility.UrlEncode(value);
        }
    }
}
