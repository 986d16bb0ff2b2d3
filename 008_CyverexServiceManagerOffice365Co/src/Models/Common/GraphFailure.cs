/*
 * Shapes for a Microsoft Graph error body, where the response object wraps a single error holding
 * a code and a message.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models.Common
{
    public class GraphFailureResponse
    {
        public GraphFailure error { get; set; }
    }

    //https://docs.microsoft.com/en-us/graph/errors
    public class GraphFailure
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
