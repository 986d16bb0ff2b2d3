/*
 * Exception that the API filter maps to a 400 response with no error body.
 */
namespace Cyverex.Api.Graph.Contracts.Exceptions 
{
    public class BadRequestException : GraphApiException {

        public BadRequestException() { }
    }
}
