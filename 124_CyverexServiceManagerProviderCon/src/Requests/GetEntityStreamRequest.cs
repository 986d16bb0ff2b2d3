/*
 * Reads an entity's media stream and carries a read-only flag from the caller; a processor hands
 * back the stream and its metadata through SetResult.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class GetEntityStreamRequest : ReadRequest
    {
        public GetEntityStreamRequest(IQueryOptions options, bool readOnly) : base(options)
        {
            Response = new GetEntityStreamResponse();
            ReadOnly = readOnly;
        }

        public override RequestType Type => RequestType.GetStream;
        public bool ReadOnly { get; }

        public void SetResult(MediaStream stream)
        {
            GetResponse().Stream = stream;
        }

        public GetEntityStreamResponse GetResponse()
        {
            return GetResponse<GetEntityStreamResponse>();
        }
    }
}
