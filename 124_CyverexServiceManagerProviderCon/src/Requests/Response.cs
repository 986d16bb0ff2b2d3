using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Response object
    /// </summary>
    public abstract class Response
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public abstract RequestType Type { get; }

        /// <summary>
        /// Messages
        /// </summary>
        public IEnumerable<ResponseMessage>? Messages { get; private set; }

        /// <summary>
        /// Wraps message and adds to the response
        /// </summary>
        public void AddMessage(ResponseMessage message)
        {
            // Messages stays null until the first message is added. The cast holds because this is
            // the only place that assigns the list. GetPropertyMessages returns an empty sequence
            // while no message exists.
            Messages ??= new List<ResponseMessage>();
            ((List<ResponseMessage>)Messages).Add(message);
        }

        /// <summary>
        /// Returns messages which are targeted as property messages
        /// </summary>
        /// <param name="property">Property name</param>
        public IEnumerable<ResponseMessage> GetPropertyMessages(string property) => 
            Messages?.Where(n => n.Property.Is(property)) ?? Enumerable.Empty<ResponseMessage>();
    }

    /// <summary>
    /// Contains messages and related data
    /// </summary>
    public class ResponseMessage
    {
        /// <summary>
        /// Id
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// Is reported?
        /// </summary>
        public bool IsReported => Id is not null;

        /// <summary>
        /// Severity level
        /// </summary>
        public severity Severity { get; set; }

        /// <summary>
        /// The message
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// The name of the bounded property.
        /// </summary>
        public string? Property { get; set; }

        /// <summary>
        /// An internal error of the service, usually an exception thrown
        /// </summary>
        public Exception? Exception { get; set; }
    }
}
