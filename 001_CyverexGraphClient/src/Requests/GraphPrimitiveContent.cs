namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Class that encapsulates the returned content from different requests on the Graph API
    /// </summary>
    public sealed class GraphPrimitiveContent : GraphContent
    {
        /// <summary>
        /// Default constructor; i.e. no content on success
        /// </summary>
        public GraphPrimitiveContent()
        {
        }

        /// <summary>
        /// Gets or sets the primitive content of the simple request
        /// </summary>
        public object Value
        {
            // Holds either the body string or the raw bytes, depending on whether the response was
            // binary.
            get; set;
        }
    }
}
