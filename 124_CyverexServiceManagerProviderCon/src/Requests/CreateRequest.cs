/*
 * Represents the creation of one entity. It keeps both the item a processor may change and a clone
 * taken at construction, and it exposes the entity as finally created.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class CreateRequest : Request
    {
        public CreateRequest(IRequestPath path, GraphObject item, bool noResponse = false) : base(path)
        {
            Item = item;
            // The clone is taken before any processor runs, so later edits to Item do not reach
            // OriginalItem.
            OriginalItem = item.Clone();
            Response = new CreateResponse();
            NoResponse = noResponse;
        }

        public override RequestType Type => RequestType.Create;
        public GraphObject Item { get; }
        public GraphObject OriginalItem { get; }
        public bool NoResponse { get; }

        public void SetResult(GraphObject item)
        {
            GetResponse().Item = item;
        }

        public CreateResponse GetResponse()
        {
            return GetResponse<CreateResponse>();
        }

        public GraphObject CreatedEntity
        {
            get
            {
                GraphObject item = GetResponse()?.Item;
                // Prefers the item the processor returned through SetResult; without one, it falls
                // back to the construction-time snapshot.
                return item ?? OriginalItem ?? this.Item;
            }
        }
    }

    public class CreateResponse : EntityRequestResponse
    {
        public override RequestType Type => RequestType.Create;
    }
}
