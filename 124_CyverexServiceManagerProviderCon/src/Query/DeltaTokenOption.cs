using System.Web;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// $deltatoken option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption" />
    public class DeltaTokenOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaTokenOption"/> class.
        /// </summary>
        /// <param name="token">The token.</param>
        public DeltaTokenOption(string token) : base("$deltatoken", token)
        {
        }
    }
}
