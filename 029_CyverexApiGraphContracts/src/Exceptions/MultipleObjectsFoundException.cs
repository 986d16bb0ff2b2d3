/*
 * Carries the key of a lookup that matched more than one object; the filter reports it with status
 * 300 Multiple Choices.
 */
namespace Cyverex.Api.Graph.Contracts.Exceptions 
{
    public sealed class MultipleObjectsFoundException : GraphApiException {

        public MultipleObjectsFoundException(string objectKey) {
            ObjectKey = objectKey;
        }

        public string ObjectKey { get; private set; }
    }
}
