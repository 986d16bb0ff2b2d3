namespace Cyverex.PolicyManager
{
    /// <summary>A rule's notification mail: recipients (';' or ',' separated), subject, text and an attached report file.</summary>
    public class MailInfo
    {
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string AttachmentPath { get; set; }
    }
}
