namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    using Cyverex.ServiceManager.Provider.Contracts.Query;

    /// <summary>
    /// Read request answered with a count. SetResult replaces any earlier count.
    /// </summary>
    public class CountRequest : ReadRequest
    {
        /// <summary>
        /// An instance of this class represents a request to count.
        /// </summary>
        /// <param name="options">Query options.</param>
        public CountRequest(IQueryOptions options) : base(options)
        {
            Response = new CountResponse();
        }

        public override RequestType Type => RequestType.Count;

        public void SetResult(long count)
        {
            GetResponse().Count = count;
        }

        public CountResponse GetResponse()
        {
            return GetResponse<CountResponse>();
        }
    }
}
