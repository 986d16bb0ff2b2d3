/*
 * Error body of a failed Azure call, holding an error with its code and message.
 */
namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureResponse
    {
        public AzureError error { get; set; }
    }

    public class AzureError
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
