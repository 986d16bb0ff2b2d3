namespace Cyverex.ServiceManager.Office365.Azure
{
    /// <summary>
    /// Defines the partial response of various Search REST APIs.
    /// </summary>
    public class AzureSearchResponse<T> : AzureResponse
    {
        /// <summary>
        /// One page of results.
        /// </summary>
        public T[] value { get; set; }
        /// <summary>
        /// Null when there are no further pages.
        /// </summary>
        public string nextLink { get; set; }
    }
}
