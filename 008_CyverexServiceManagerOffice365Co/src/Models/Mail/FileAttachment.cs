namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/fileattachment?view=graph-rest-beta
    public class FileAttachment : Attachment
    {
        // The content ID of the attachment in the mime content.
        // This ID is used to set the src attribute of the <img> tag when an
        // image is embedded using an img element.
        public string? contentId { get { return GetMember<string?>(); } set { SetMember(value); } }

        //A relative location for inline file attachments.
        public string? contentLocation { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The base64-encoded attachment content.
        public byte[]? contentBytes { get { return GetMember<byte[]?>(); } set { SetMember(value); } }
    }
}
