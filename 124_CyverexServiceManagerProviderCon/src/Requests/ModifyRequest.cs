/*
 * Base for write requests that records whether the change is partial; every subclass, link
 * requests included, reports RequestType.Modify.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    using Cyverex.ServiceManager.Provider.Contracts.Query;

    public abstract class ModifyRequest : Request
    {
        public ModifyRequest(IRequestPath path, bool partialUpdate): base(path)
        {
            PartialUpdate = partialUpdate;
        }

        public bool PartialUpdate { get; }
        public override RequestType Type => RequestType.Modify;
}
}
