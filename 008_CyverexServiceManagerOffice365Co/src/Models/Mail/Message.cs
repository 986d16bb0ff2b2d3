/*
 * A mail message as Graph represents it, extending OutlookItem so it also carries the id,
 * timestamps, change key and categories. Its own fields cover send and receive times, addressing
 * through Recipient objects, body and preview, read, draft and receipt flags, headers and
 * attachments. Every property reads and writes through the inherited GetMember and SetMember
 * calls, typed by the property, and nullable types let a field stay unset.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/message?view=graph-rest-beta
    public class Message : OutlookItem
    {
        public DateTimeOffset? receivedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public DateTimeOffset? sentDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public bool? hasAttachments { get { return GetMember<bool?>(); } set { SetMember(value); } }

        public string internetMessageId { get { return GetMember<string>(); } set { SetMember(value); } }

        /// <summary>
        /// The only PascalCase property in this class; the others use lower-case names.
        /// </summary>
        public InternetMessageHeader[] InternetMessageHeaders { get { return GetMember<InternetMessageHeader[]>(); } set { SetMember(value); } }

        public string subject { get { return GetMember<string>(); } set { SetMember(value); } }

        /// <summary>
        /// ItemBody pairs the text with its BodyType, text or html, so the content must be read
        /// together with that type.
        /// </summary>
        public ItemBody body { get { return GetMember<ItemBody>(); } set { SetMember(value); } }

        public string bodyPreview { get { return GetMember<string>(); } set { SetMember(value); } }

        public GraphImportance? importance { get { return GetMember<GraphImportance?>(); } set { SetMember(value); } }

        public string? parentFolderId { get { return GetMember<string?>(); } set { SetMember(value); } }

        /// <summary>
        /// Sender and from are separate slots of the same Recipient type, each wrapping one
        /// EmailAddress.
        /// </summary>
        public Recipient? sender { get { return GetMember<Recipient>(); } set { SetMember(value); } }

        public Recipient? from { get { return GetMember<Recipient>(); } set { SetMember(value); } }

        /// <summary>
        /// Each element wraps one EmailAddress, so a To list of two people holds two Recipient
        /// objects.
        /// </summary>
        public Recipient[]? toRecipients { get { return GetMember<Recipient[]>(); } set { SetMember(value); } }

        public Recipient[]? ccRecipients { get { return GetMember<Recipient[]>(); } set { SetMember(value); } }

        public Recipient[]? bccRecipients { get { return GetMember<Recipient[]>(); } set { SetMember(value); } }

        public Recipient[]? replyTo { get { return GetMember<Recipient[]>(); } set { SetMember(value); } }

        public string? conversationId { get { return GetMember<string>(); } set { SetMember(value); } }

        public ItemBody? uniqueBody { get { return GetMember<ItemBody>(); } set { SetMember(value); } }

        public bool? isDeliveryReceiptRequested { get { return GetMember<bool?>(); } set { SetMember(value); } }

        public bool? isReadReceiptRequested { get { return GetMember<bool?>(); } set { SetMember(value); } }

        public bool? isRead { get { return GetMember<bool?>(); } set { SetMember(value); } }

        public bool? isDraft { get { return GetMember<bool?>(); } set { SetMember(value); } }

        public string? webLink { get { return GetMember<string>(); } set { SetMember(value); } }

        /// <summary>
        /// Typed as the base Attachment; FileAttachment and ReferenceAttachment derive from it and
        /// add their own fields.
        /// </summary>
        public Attachment[]? attachments { get { return GetMember<Attachment[]>(); } set { SetMember(value); } }

    }

}
