/*
 * Holds a request path and an array of property names as plain settable data.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public class QueryDataParams
    {
        public IRequestPath Path { get; set; }
        public string[] Properties { get; set; }
    }
}
