/*
 * Holds the media stream returned for a stream read request.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class GetEntityStreamResponse : Response
    {
        public override RequestType Type => RequestType.GetStream;

        public MediaStream Stream { get; set; }
    }
}
