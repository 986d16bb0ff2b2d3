using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class GetSingletonRequest : GetObjectRequest
    {
        /// <summary>
        /// An instance of this class represents a request to get a singleton.
        /// </summary>
        /// <param name="options">Query options.</param>
        public GetSingletonRequest(IQueryOptions options) : base(options)
        {
            // The singleton name is the last literal of the path, which must target a singleton.
            Name = options.Path.LastLiteral;
            EnsureArg.IsTrue(options.Path.TargetType == TargetType.Singleton);
        }

        public string Name { get; }
    }


}
