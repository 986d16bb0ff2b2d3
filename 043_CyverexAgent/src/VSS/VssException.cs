/*
 * Exception raised for VSS failures, which ExceptionConverter builds from COM errors. It has an
 * optional Payload object, and the protected constructor serves [Serializable] deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.Agent.VSS
{
    [Serializable]
    public class VssException : Exception
    {
        public object Payload { get; set; }

        public VssException(string message) : base(message) { }
        public VssException(string message, Exception innerException) : base(message, innerException) { }
        protected VssException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
