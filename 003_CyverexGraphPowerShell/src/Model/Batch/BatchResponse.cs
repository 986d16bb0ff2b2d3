using System;
using System.Collections;

namespace Cyverex.Graph.PowerShell.Model.Batch
{
    /// <summary>
    /// Represents single response in batch response.
    /// </summary>
    public sealed class BatchResponse
    {
        /// <summary>
        /// Gets response object identifier. Returns same object identifier as was provided within the request.
        /// </summary>
        /// <remarks>If identifier was not provided within the request automatically generated identifier is returned.</remarks>
        public string Id { get; internal set; }

        /// <summary>
        /// Gets response status code.
        /// </summary>
        public int Status { get; internal set; }

        /// <summary>
        /// Gets a boolean flag indicating if the response is erroneous.
        /// </summary>
        public bool IsError { get; internal set; }

        /// <summary>
        /// Gets exception object is the response is erroneuous.
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// Gets operation result object.
        /// </summary>
        public IEnumerable Result { get; internal set; }
    }
}
