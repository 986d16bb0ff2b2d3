using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using Microsoft.OData;
using Microsoft.OData.Edm;


namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Update item request
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Requests.ModifyRequest" />
    public class UpdateEntityRequest : ModifyRequest
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="UpdateEntityRequest"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="item">Target Item</param>
        /// <param name="patch">Patch mode/single item update</param>
        public UpdateEntityRequest(IRequestPath path, GraphObject item, bool patch = false) : base(path, patch)
        {
            // The entity id comes from the last key in the path; an empty id fails the next check.
            EntityId = Path.LastKey;
            EnsureArg.IsNotEmpty(EntityId);
            EnsureArg.IsTrue(path.TargetType == TargetType.Entity || path.TargetType == TargetType.Navigator);
                
            Item = item;
            // A clone is taken before any change to Item, so OriginalItem keeps the state the
            // request was built with.
            OriginalItem = item.Clone();
            // Creating the response here is what lets GetResponse and SetResult use it without a
            // null check.
            Response = new UpdateResponse();
        }

        /// <summary>
        /// Get or set no-response mode, if no-response mode will reduce the execution overhead of the entity writer
        /// because the parser will not need to re-read the item to return it as a response
        /// </summary>
        public bool NoResponse { get; set; }

        /// <summary>
        /// Entity id
        /// </summary>
        public string EntityId { get; }

        /// <summary>
        /// Provider raw entity
        /// </summary>
        public GraphObject Item { get; }

        /// <summary>
        /// Original item before deserialization
        /// </summary>
        public GraphObject OriginalItem { get; }

        /// <summary>
        /// Sets the result.
        /// </summary>
        /// <param name="item">The item.</param>
        public void SetResult(GraphObject item) => GetResponse().Item = item;

        /// <summary>
        /// Gets the response.
        /// </summary>
        public UpdateResponse GetResponse() => GetResponse<UpdateResponse>();

        /// <summary>
        /// Updated/Modified item
        /// </summary>
        public GraphObject UpdatedEntity
        {
            get
            {
                // This returns the provider's result once SetResult has run, otherwise the
                // unmodified clone.
                var entity = GetResponse()?.Item ?? OriginalItem ?? Item;
                return entity;
            }
        }
    }
}
