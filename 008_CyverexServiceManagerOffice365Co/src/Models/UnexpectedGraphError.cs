namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// Error made from an answer that was no Graph error body (an HTML page or other text); the text is kept
    /// as it came.
    /// </summary>
    public class UnexpectedGraphError : Microsoft.Graph.Error
    {
        public string NativeStream { get; set; }

        public bool IsHtmlStream { get; set; }
    }
}
