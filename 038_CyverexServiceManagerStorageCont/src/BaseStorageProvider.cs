/*
 * Acts as a graph provider whose standard operations (get, search, create, delete, modify, batch,
 * count and stream) each pass the request unchanged to the repository given to the constructor.
 * Subclasses decide which requests they handle through IsResponsible and may override any of these
 * operations. ExecuteAsync handles one named action, a conditional update: it reads that action's
 * parameters from the request and passes them to the repository.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Base class for storage provider.
    /// </summary>
    public abstract class BaseStorageProvider : IGraphProvider
    {
        private readonly ILog logger;
        /// <summary>
        /// All standard operations delegate to this repository, which is set once in the
        /// constructor.
        /// </summary>
        private readonly IUntypedRepository repository;

        /// <inheritdoc />
        public abstract bool IsResponsible(Request request);

        /// <summary>
        /// Initializes an instance of a <see cref="BaseStorageProvider"/> class.
        /// </summary>
        /// <param name="repository">The repository to use.</param>
        /// <param name="logger">The logger.</param>
        public BaseStorageProvider(IUntypedRepository repository, ILog logger)
        {
            this.logger = logger;
            this.repository = repository;
        }

        /// <inheritdoc />
        public virtual Task GetAsync(GetObjectRequest request) => repository.GetAsync(request);

        /// <inheritdoc />
        public virtual Task SearchAsync(SearchRequest request) => repository.SearchAsync(request);

        /// <inheritdoc />
        public virtual Task CreateAsync(CreateRequest request) => repository.CreateAsync(request);

        /// <inheritdoc />
        public virtual Task DeleteAsync(DeleteRequest request) => repository.DeleteAsync(request);

        /// <inheritdoc />
        public virtual Task ModifyAsync(ModifyRequest request) => repository.ModifyAsync(request);

        /// <inheritdoc />
        public virtual Task BatchAsync(BatchRequest request) => repository.BatchAsync(request);

        /// <inheritdoc />
        public virtual Task CountAsync(CountRequest request) => repository.CountAsync(request);

        /// <inheritdoc />
        public virtual Task GetStreamAsync(GetEntityStreamRequest request) => repository.GetStreamAsync(request);

        /// <summary>
        /// Executes an action.
        /// </summary>
        /// <param name="request">The request.</param>
        public virtual async Task ExecuteAsync(ActionRequest request)
        {
            // Action names are matched as exact, case-sensitive strings.
            switch (request.Action)
            {
                case "updateWithPreCondition":
                    {
                        // The update targets the request path with its last segment removed.
                        var path = request.Path.RemoveLastSegment();
                        var graphObject = request.GetParameter<GraphObject>("object");
                        // A multi-target path always forces a partial update; otherwise the
                        // optional "partialUpdate" parameter decides, and it defaults to false.
                        var partialUpdate = path.IsMultiTarget || request.GetParameter("partialUpdate", false);
                        // The precondition string is passed unchanged to the repository.
                        var precondition = request.GetParameter<string>("preCondition");

                        await repository.UpdateWithPreConditionAsync(path, graphObject, partialUpdate, precondition);
                        break;
                    }
                default:
                    // Any other action name completes without doing anything and without raising
                    // an error.
                    return;
            }
        }
    }
}
