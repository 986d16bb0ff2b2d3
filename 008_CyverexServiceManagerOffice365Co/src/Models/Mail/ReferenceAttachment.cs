namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/referenceattachment?view=graph-rest-beta
    //A reference attachment is a link to a cloud-based attachment in Office 365.
    public class ReferenceAttachment : Attachment
    {
        /// <summary>
        /// True when the link points to a folder rather than a single file. Non-nullable, unlike
        /// the base Attachment members, so absence cannot be expressed.
        /// </summary>
        public bool isFolder { get { return GetMember<bool>(); } set { SetMember(value); } }

        //The URL that opens the attachment file in an Office Web App.
        public string previewUrl { get { return GetMember<string>(); } set { SetMember(value); } }

        //The URL that opens the attachment file in an Office Desktop app.
        public string sourceUrl { get { return GetMember<string>(); } set { SetMember(value); } }

        //URL to a thumbnail image that can be used to depict the attachment.
        public string thumbnailUrl { get { return GetMember<string>(); } set { SetMember(value); } }

        //The provider for cloud storage of the attachment.
        public ReferenceAttachmentProvider providerType { get { return GetMember<ReferenceAttachmentProvider>(); } set { SetMember(value); } }
    }
}
