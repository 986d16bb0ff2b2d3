/*
 * Carries the 64-bit result of a count request.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class CountResponse : Response
    {
        public override RequestType Type => RequestType.Count;
        public long Count { get; set; }
    }
}
