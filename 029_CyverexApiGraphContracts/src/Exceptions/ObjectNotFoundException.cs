/*
 * Carries the key of an object that was not found, which the filter turns into a 404 error
 * response.
 */
namespace Cyverex.Api.Graph.Contracts.Exceptions 
{
    public sealed class ObjectNotFoundException : GraphApiException {

        public ObjectNotFoundException(string objectKey) {
            ObjectKey = objectKey;
        }

        public string ObjectKey { get; private set; }
    }
}
