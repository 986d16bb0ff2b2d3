/*
 * Builds a StatusCodeException whose code is fixed to InternalServerError (500). The parameterless
 * form takes the base code-only constructor, so its message becomes "InternalServerError".
 */
using System;
using System.Net;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Exceptions
{
    public class ServerErrorException : StatusCodeException
    {
        public ServerErrorException()
            : base(HttpStatusCode.InternalServerError)
        {

        }

        public ServerErrorException(string message)
            : base(HttpStatusCode.InternalServerError, message)
        {

        }

        public ServerErrorException(string message, Exception innerException)
            : base(HttpStatusCode.InternalServerError, message, innerException)
        {

        }
    }
}
