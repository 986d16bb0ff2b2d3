/*
 * Models an upload failure body as one error object carrying code and message strings.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models.Common
{
    public class UploadFailureResponse
    {
        public UploadError error { get; set; }
    }
    public class UploadError
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
