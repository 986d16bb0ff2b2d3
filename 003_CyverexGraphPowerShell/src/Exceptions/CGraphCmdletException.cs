/*
 * Exception that carries an HTTP status code next to its message, optionally wrapping an inner
 * exception; the code is set only by the constructors and read through HttpStatus.
 */
namespace Cyverex.Graph.PowerShell.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using System.Security;

    /// <summary>
    /// CGraphCmdletException is thrown by the cmdlets when an http status code
    /// indicates an error.
    /// </summary>
    public class CGraphCmdletException : Exception
    {
        /// <summary>
        /// Leaves HttpStatus at its default of 0.
        /// </summary>
        public CGraphCmdletException() { }

        public CGraphCmdletException(string message, int httpStatus) : base(message)
        {
            HttpStatus = httpStatus;
        }

        public CGraphCmdletException(string message, Exception innerException, int httpStatus) :
            base(message, innerException)
        {
            HttpStatus = httpStatus;
        }

        [SecuritySafeCritical]
        protected CGraphCmdletException(
            SerializationInfo info,
            StreamingContext context)
        {
        }

        /// <summary>
        /// The private setter keeps the status fixed after construction.
        /// </summary>
        public int HttpStatus { get; private set; }
    }
}
