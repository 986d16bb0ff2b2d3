namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Query options for reading resources. Null or empty values leave the matching option out.
    /// </summary>
    internal sealed class GetResourceRequestParameters : ResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets a value indicating whether the total count should be requested.
        /// </summary>
        public bool? Count { get; set; }

        /// <summary>
        /// Gets or sets the properties to be embedded into this response.
        /// </summary>
        public string[] Expand { get; set; }

        /// <summary>
        /// Gets or sets the filter expression to be applied.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets the properties to sort on.
        /// </summary>
        public string OrderBy { get; set; }

        /// <summary>
        /// Gets or sets the search expression to be used.
        /// </summary>
        public string Search { get; set; }

        /// <summary>
        /// Gets or sets the projection of properties to bring in this request.
        /// </summary>
        public string[] Properties { get; set; }

        /// <summary>
        /// Gets or sets the number of items to skip over in this request.
        /// </summary>
        public int? Skip { get; set; }

        /// <summary>
        /// Gets or sets the skip token.
        /// </summary>
        public string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets the number of items to retrieve.
        /// </summary>
        public int? Top { get; set; }

        /// <summary>
        /// Gets or sets the total number of resources to be retrieved.
        /// </summary>
        public long MaxResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the default properties should be left out.
        /// </summary>
        public bool NoDefaultProperties { get; set; }
    }
}
