/*
 * Sends alert emails through Microsoft Graph on behalf of a sender mailbox, either in one sendMail
 * action or as a draft that receives attachments before it is sent. The attachment overload runs
 * in a fixed order: it checks the mailbox's send size limit, folds embedded and linked attachments
 * into the HTML body, creates the draft, adds reference, small file or chunk-uploaded attachments,
 * and then sends the draft. Attachment bytes come from inline content, a local file or a media
 * stream fetched through the request service, and the helpers share that lookup order. Failures
 * are logged and rethrown to the caller.
 */
using System; 
using System.Collections.Generic; 
using System.IO; 
using System.Linq; 
using System.Net.Mime; 
using System.Net.Http; 
using System.Threading.Tasks; 
using System.Web; 
using Cyverex.ServiceManager.Alerting.Contracts; 
using Cyverex.ServiceManager.Alerting.Contracts.Extensions; 
using Cyverex.ServiceManager.Common.Contracts.Exceptions; 
using Cyverex.ServiceManager.Common.Contracts.Extensions; 
using Cyverex.ServiceManager.Provider.Contracts; 
using Cyverex.ServiceManager.Provider.Contracts.Query; 
using Cyverex.ServiceManager.Provider.Contracts.Requests; 
using Cyverex.ServiceManager.Schema.Contracts.Extensions; 
using Cyverex.ServiceManager.Schema.Contracts.Models; 
using Cyverex.ServiceManager.Office365.Contracts.Extensions; 
using Cyverex.ServiceManager.Office365.Contracts.Models.Common; 
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail; 
using Cyverex.ServiceManager.Service.Contracts; 
using Flurl.Http; 
using log4net; 
using PreMailer.Net; 
using GraphAttachment = Cyverex.ServiceManager.Office365.Contracts.Models.Mail.Attachment; 
using Errors = Cyverex.ServiceManager.Resources.Errors; 

namespace Cyverex.ServiceManager.Alerting 
{ 
    /// <summary> 
    /// Exchange Online client. 
    /// </summary> 
    public class ExchangeOnlineClient : IExchangeOnlineClient 
    { 
        /// <summary>
        /// Logs successful sends, failures and the size-limit diagnostics.
        /// </summary>
        readonly ILog logger; 
        /// <summary>
        /// Turns relative attachment locations into portal media references and media URLs.
        /// </summary>
        readonly IPortalUriFormatter urlFormatter; 
        /// <summary>
        /// Carries every Graph call here (create, action and get), except the raw chunk PUTs sent
        /// to an upload session URL.
        /// </summary>
        readonly IRequestService requestService; 
        /// <summary>
        /// Used only to parse the sender's object path into a tenant id and mailbox key for the
        /// send-limit lookup.
        /// </summary>
        readonly IQueryFactory queryFactory; 

        public ExchangeOnlineClient(ILog logger, IPortalUriFormatter urlFormatter, IRequestService requestService, IQueryFactory queryFactory) 
        { 
            this.logger = logger; 
            this.queryFactory = queryFactory; 
            this.requestService = requestService; 
            this.urlFormatter = urlFormatter; 
        } 

        /// <summary> 
        /// Sends email to specified recipients. 
        /// </summary> 
        /// <param name="sender">The sender address.</param> 
        /// <param name="recipients">Email recipients.</param> 
        /// <param name="subject">Email subject.</param> 
        /// <param name="body">Email body.</param> 
        /// <param name="severity">Email severity.</param> 
        /// <returns>Task.</returns> 
        public async Task SendAsync(GraphObject sender, IEnumerable<string> recipients, string subject, string body, Schema.Contracts.severity severity) 
        { 
            // If recipients is null, the LINQ Select below throws before the try block, so the
            // failure is not logged here.
            var message = new Message 
            { 
                subject = subject, 
                body = new ItemBody 
                { 
                    content = PrepareHtmlBody(body), 
                    contentType = BodyType.html, 
                }, 
                importance = (GraphImportance)severity.ToImportance(), 
                toRecipients = recipients.Select(r => new Recipient { emailAddress = new EmailAddress { address = r } }).ToArray() 
            }; 
            // saveToSentItems is false, so Graph is asked not to keep a copy of the alert in the
            // sender's Sent Items.
            var parameters = new Dictionary<string, object> { { "message", message }, { "saveToSentItems", false } }; 

            try 
            { 
                // A single Graph sendMail action on the sender's object path; no draft is created,
                // so this overload cannot carry attachments.
                await requestService.ExecuteActionAsync(GraphPath.Build(sender.GetObjectPath(), "microsoft.graph.sendMail"), parameters); 
                logger.Info($"Exchange Online message was sent. {message.subject}"); 
            } 
            catch (Exception ex) 
            { 
                logger.Info($"Failed to send EXO message. {message.subject}", ex); 
                throw; 
            } 
        } 

        /// <summary> 
        /// Sends email to specified recipients. 
        /// </summary> 
        /// <param name="sender">The sender address.</param> 
        /// <param name="recipients">Email recipients.</param> 
        /// <param name="subject">Email subject.</param> 
        /// <param name="body">Email body.</param> 
        /// <param name="attachments">Email attachments.</param> 
        /// <param name="severity">Email severity.</param> 
        /// <returns>Task.</returns> 
        public async Task SendAsync(GraphObject sender, IEnumerable<string> recipients, 
            string subject, string body, Schema.Contracts.Models.Alerting.attachment[] attachments, 
            Schema.Contracts.severity severity) 
        { 
            // Unlike the first overload, a null recipients list is tolerated here and leaves
            // toRecipients null on the draft.
            var requestMessage = new Message 
            { 
                subject = subject, 
                body = new ItemBody 
                { 
                    content = PrepareHtmlBody(body), 
                    contentType = BodyType.html, 
                }, 
                importance = (GraphImportance)severity.ToImportance(), 
                toRecipients = recipients?.Select(r => new Recipient { emailAddress = new EmailAddress { address = r } }).ToArray() 
            }; 

            try 
            { 
                // Runs before any body change or draft creation, so an oversized attachment set
                // fails without creating a draft.
                if (attachments != null) 
                    await CheckSendLimitAsync(sender, attachments); 

                if (attachments != null) 
                { 
                    // Body changes must happen now, because the body is sent only once, in the
                    // draft-creation request below.
                    foreach (var attachment in attachments) 
                    { 
                        if (attachment.method == Schema.Contracts.Models.Alerting.attachmentMethod.embedInBody) 
                            await EmbedAttachmentAsync(attachment, requestMessage.body); 

                        else if (attachment.method == Schema.Contracts.Models.Alerting.attachmentMethod.attachAsLink) 
                            EmbedAttachmentLink(attachment, requestMessage.body); 
                    } 
                } 

                // Creates the message as a draft in the sender's mailbox; its id is needed to
                // address the attachments and the final send.
                var message = await requestService.CreateAsync(GraphPath.Build(sender.GetObjectPath(), "messages"), requestMessage); 
                logger.Info($"Draft email was created: {requestMessage.subject}"); 

                var messageRef = GraphPath.Build(sender.GetObjectPath(), "messages", message.GetId()); 

                if (attachments != null && attachments.Any()) 
                { 
                    foreach (var attachment in attachments) 
                    { 
                        // A link attachment is both appended to the body as a media reference
                        // (above) and added to the draft as a reference attachment.
                        if (attachment.method == Schema.Contracts.Models.Alerting.attachmentMethod.attachAsLink) 
                        { 
                            await requestService.CreateAsync($"{messageRef}/attachments", CreateReferenceAttachment(attachment)); 
                        } 
                        else if (attachment.method == Schema.Contracts.Models.Alerting.attachmentMethod.attachCopy) 
                        { 
                            // Attachments sent with embedInBody match neither branch here; their
                            // content already lives in the body.
                            var size = await GetAttachmentSizeAsync(attachment); 

                            // https://docs.microsoft.com/en-us/graph/outlook-large-attachments 
                            // if total length < 3MB create attachment 
                            if (size < 3 * 1024 * 1024) 
                            { 
                                await requestService.CreateAsync($"{messageRef}/attachments", await CreateFileAttachmentAsync(attachment)); 
                            } 
                            else 
                            { 
                                // https://docs.microsoft.com/en-us/graph/outlook-upload-large-attachment 
                                // otherwise create upload session with upload url to upload chunks 
                                await UploadAttachmentAsync(messageRef, attachment, size); 
                            } 
                        } 
                    } 
                } 

                // Sends the prepared draft; Graph transmits the stored message including all
                // attachments added above.
                await requestService.ExecuteActionAsync(GraphPath.Build(messageRef, "microsoft.graph.send")); 
                logger.Info($"Email was sent: {requestMessage.subject}"); 
            } 
            catch (Exception ex) 
            { 
                logger.Warn("Failed to send an email.", ex); 
                throw; 
            } 
        } 

        /// <summary>
        /// Appends the attachment's text to the body, separated by a br tag. HTML is detected by a
        /// text/html content type or a .html file name, and its CSS is moved inline with PreMailer.
        /// Any other content is read as plain text without escaping.
        /// </summary>
        async Task EmbedAttachmentAsync(Schema.Contracts.Models.Alerting.attachment attachment, ItemBody messageBody) 
        { 
            bool html = string.Equals(attachment.contentType, MediaTypeNames.Text.Html) || attachment.name.EndsWith(".html", StringComparison.OrdinalIgnoreCase); 

            using (var stream = await OpenAttachmentStreamAsync(attachment)) 
            { 
                string content = null; 

                if (html) 
                { 
                    using var pm = new PreMailer.Net.PreMailer(stream); 
                    content = pm.MoveCssInline().Html; 
                } 
                else 
                { 
                    using var reader = new StreamReader(stream); 
                    content = await reader.ReadToEndAsync(); 
                } 

                // Empty content leaves the body untouched, so no stray br tag is added.
                if (!string.IsNullOrEmpty(content)) 
                { 
                    if (string.IsNullOrEmpty(messageBody.content)) 
                        messageBody.content = content; 
                    else 
                        messageBody.content += $"<br>{content}"; 
                } 
            } 
        } 

        /// <summary>
        /// Appends a portal media reference to the body instead of the file itself. Fully qualified
        /// local paths are refused because they cannot be expressed as a portal link.
        /// </summary>
        void EmbedAttachmentLink(Schema.Contracts.Models.Alerting.attachment attachment, ItemBody messageBody) 
        { 
            if (string.IsNullOrEmpty(attachment.contentLocation)) 
            { 
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty); 
            } 

            if (Path.IsPathFullyQualified(attachment.contentLocation)) 
            { 
                // The error message names the attachment, falling back to its location when it has
                // no name.
                throw new BadRequestException(string.Format(Errors.Alerts_AttachmentLocationInvalid, attachment.name ?? attachment.contentLocation)); 
            } 

            // Append Media Reference 
            messageBody.content += $"<br>{urlFormatter.BuildMediaReference(attachment.contentLocation, attachment.name ?? attachment.contentLocation)}"; 
        } 

        /// <summary>
        /// Uploads a large attachment through a Graph upload session in chunks of 1 MiB. The
        /// session is created with the total size, then each chunk is PUT with its byte range. For
        /// example, a 2,500,000 byte file goes up as bytes 0-1048575, 1048576-2097151 and
        /// 2097152-2499999, each over 2500000.
        /// </summary>
        async Task UploadAttachmentAsync(string messagePath, Schema.Contracts.Models.Alerting.attachment attachment, long totalLength) 
        { 
            var item = new GraphObject(); 
            item.Set("attachmentType", "file"); 
            item.Set("name", attachment.name); 
            item.Set("size", totalLength); 

            var parameters = new Dictionary<string, object> { { "attachmentItem", item } }; 

            // The action result is read as a GraphObject and converted to UploadSession to obtain
            // the upload URL that the chunks are sent to.
            var session = ((await requestService.ExecuteActionAsync(new[] { messagePath, "attachments", "microsoft.graph.createUploadSession" }, parameters)) as GraphObject).ToDerivedType<UploadSession>(); 
            var url = session.uploadUrl; 

            int chunkSize = 1024 * 1024; // 1024kb 

            using (var stream = await OpenAttachmentStreamAsync(attachment)) 
            { 
                var chunk = new byte[chunkSize]; 
                int skip = 0; 

                while (true) 
                { 
                    // A read may return fewer bytes than the buffer size; only the returned length
                    // is sent, and skip advances by that amount.
                    var length = await stream.ReadAsync(chunk, 0, chunk.Length); 

                    if (length <= 0) 
                        break; 

                    bool upload = await UploadChunkAsync(url, chunk, length, skip, totalLength); 

                    // Stops early once the service reports no further expected ranges, even if the
                    // stream still has data.
                    if (!upload) 
                        break; 

                    skip += length; 
                } 
            } 
        } 

        /// <summary>
        /// Resolves attachment bytes in a fixed order: inline content, then a local file if the
        /// location is fully qualified or exists relative to the working directory, otherwise a
        /// read-only media stream from the request service. The caller owns and must dispose the
        /// returned stream.
        /// </summary>
        async Task<Stream> OpenAttachmentStreamAsync(Schema.Contracts.Models.Alerting.attachment attachment) 
        { 
            Stream stream; 

            if (attachment.content != null) 
            { 
                stream = new MemoryStream(attachment.content); 
            } 
            else 
            { 
                if (string.IsNullOrEmpty(attachment.contentLocation)) 
                { 
                    throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty); 
                } 

                if (Path.IsPathFullyQualified(attachment.contentLocation) || File.Exists(attachment.contentLocation)) 
                { 
                    stream = new FileStream(attachment.contentLocation, FileMode.Open, FileAccess.Read); 
                } 
                else 
                { 
                    var media = await requestService.GetStreamAsync(attachment.contentLocation, readOnly: true); 
                    stream = media.Content; 
                } 
            } 

            return stream; 
        } 

        /// <summary>
        /// Sends one chunk with an explicit Content-Range header. It returns true while the session
        /// still lists expected ranges, and false once the response has no nextExpectedRanges or no
        /// body.
        /// </summary>
        async Task<bool> UploadChunkAsync(string url, byte[] chunk, int length, long skip, long totalLength) 
        { 
            try 
            { 
                var r = 
                await url.WithHeader("Content-Length", length) 
                    .WithHeader("Content-Range", $"bytes {skip}-{skip + length - 1}/{totalLength}") 
                    .WithHeader("Content-Type", "application/octet-stream") 
                    .PutAsync(new ByteArrayContent(chunk, 0, length)) 
                    .ReceiveJson<UploadSession>(); 

                return r?.nextExpectedRanges != null; 
            } 
            catch (Flurl.Http.FlurlHttpException error) 
            { 
                // When Graph returns an error body with a message, that message is rethrown as a
                // StatusCodeException using the HTTP status, or 400 if none is known. Otherwise
                // the original Flurl exception is rethrown.
                var responseError = await error.GetErrorDetailsAsync<GraphFailureResponse>(); 

                if (responseError != null) 
                { 
                    if (responseError.error?.message != null) 
                    { 
                        logger.Warn($"Failed to upload attachment: {responseError?.error?.message}"); 
                        throw new StatusCodeException(error.GetStatusCode() ?? System.Net.HttpStatusCode.BadRequest, responseError?.error?.message); 
                    } 
                } 

                logger.Warn($"Failed to upload attachment", error); 
                throw; 
            } 
        } 

        /// <summary>
        /// Compares the total attachment size with the sender mailbox's maxSendSize and throws
        /// NotAllowedException when it is exceeded. If the limit cannot be read or parsed, it only
        /// logs a warning and lets the send proceed.
        /// </summary>
        async Task CheckSendLimitAsync(GraphObject sender, Schema.Contracts.Models.Alerting.attachment[] attachments) 
        { 
            // Link-only sets skip the lookup because links contribute no bytes.
            if (attachments == null || attachments.All(a => a.method == Schema.Contracts.Models.Alerting.attachmentMethod.attachAsLink)) 
                return; 

            GraphObject mbx = null; 

            try 
            { 
                var path = queryFactory.CreatePath(sender.GetObjectPath()); 

                // Queried with application permissions against the tenant's Exchange mailbox
                // endpoint, keyed by the last key of the sender's path.
                mbx = await requestService.TryGetAsync<GraphObject>( 
                    GraphPath.Build(GraphPath.MsGraphTenants, path.GetTenantId(), "exchange", "mailbox", path.LastKey), new[] { "maxSendSize", "displayName" }, null, ExecutionFlow.Application); 
            } 
            catch (Exception error) 
            { 
                logger.Warn("Unable to determine send size limit", error); 
            } 

            string s = mbx?.Get<string>("maxSendSize", null); 

            if (string.IsNullOrEmpty(s)) 
            { 
                logger.Warn("Unable to determine send size limit"); 
                return; 
            } 

            // Keeps the text after the last '(' and then only its digits; a value such as "35 MB
            // (36,700,160 bytes)" becomes 36700160. Without a '(' all digits of the string are
            // used.
            s = s.Split("(").LastOrDefault(); 
            s = new string(s.Where(c => char.IsDigit(c)).ToArray()); 

            if (long.TryParse(s, out var maxSize) && maxSize > 0) 
            { 
                long size = 0; 

                // Sizes of embedInBody attachments are counted too, since GetAttachmentSizeAsync
                // only returns zero for links.
                foreach (var x in attachments) 
                { 
                    size += await GetAttachmentSizeAsync(x); 
                } 

                logger.Warn($"Max send size limit: {SizeExtension.FormatSize(maxSize)} Attachments size: {SizeExtension.FormatSize(size)}"); 

                // The test is strict, so a total exactly equal to the limit is allowed.
                if (size > maxSize) 
                { 
                    // The sender's object name is preferred in the message, with the mailbox
                    // display name as a fallback.
                    throw new NotAllowedException(Errors.Alerting_MsgSizeExceeded, SizeExtension.FormatSize(size), SizeExtension.FormatSize(maxSize), sender.GetObjectName() ?? mbx.Get<string>("displayName", null)); 
                } 
            } 
       } 

        /// <summary>
        /// Returns zero for links, the inline byte count, a fully qualified file's length, or the
        /// "size" property of the remote item, which falls back to zero if the item or property is
        /// missing. Relative local paths are not checked on disk here and go to the remote lookup.
        /// </summary>
        async Task<long> GetAttachmentSizeAsync(Schema.Contracts.Models.Alerting.attachment attachment) 
        { 
            if (attachment.method == Schema.Contracts.Models.Alerting.attachmentMethod.attachAsLink) 
                return 0; 
            else if (attachment.content != null) 
                return attachment.content.Length; 
            else if (Path.IsPathFullyQualified(attachment.contentLocation)) 
                return new FileInfo(attachment.contentLocation).Length; 
            else 
            { 
                var attachmentItem = await requestService.TryGetAsync<GraphObject>(attachment.contentLocation, new[] { "size" }); 
                return attachmentItem?.Get("size", 0L) ?? 0; 
            } 
        } 

        /// <summary>
        /// Builds a OneDrive for Business reference attachment that points at the attachment's
        /// location rather than carrying its bytes.
        /// </summary>
        ReferenceAttachment CreateReferenceAttachment(Schema.Contracts.Models.Alerting.attachment attachment) 
        { 
            if (string.IsNullOrEmpty(attachment.contentLocation)) 
            { 
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty); 
            } 

            var request = new ReferenceAttachment 
            { 
                name = attachment.name, 
                contentType = attachment.contentType, 
                providerType = ReferenceAttachmentProvider.oneDriveBusiness, 
                isFolder = false, 
            }; 

            // A fully qualified local path is still used as the source URL as is, but a warning is
            // logged for it.
            if (Path.IsPathFullyQualified(attachment.contentLocation)) 
            { 
                request.sourceUrl = attachment.contentLocation; 
                logger.Warn($"Unable to send ref attach: {attachment.contentLocation}"); 
            } 
            else 
            { 
                request.sourceUrl = urlFormatter.FormatMediaUrl(attachment.contentLocation); 
            } 

            // The explicit @odata.type tells Graph which attachment subtype the posted object is.
            request.Set("@odata.type", "#microsoft.graph.referenceAttachment"); 
            return request; 
        } 

        /// <summary>
        /// Builds an inline file attachment whose whole content is held in memory. It is used only
        /// below the 3 MiB threshold, where the upload session is not needed.
        /// </summary>
        async Task<FileAttachment> CreateFileAttachmentAsync(Schema.Contracts.Models.Alerting.attachment attachment) 
        { 
            var result = new FileAttachment 
            { 
                name = attachment.name, 
                contentType = attachment.contentType, 
                contentBytes = attachment.content, 
            }; 

            // Without inline bytes, relative locations are read through the request service and
            // fully qualified paths from the local disk.
            if (result.contentBytes == null && !Path.IsPathFullyQualified(attachment.contentLocation)) 
            { 
                using var media = await requestService.GetStreamAsync(attachment.contentLocation, readOnly: true); 
                using var ms = new MemoryStream(); 

                await media.Content.CopyToAsync(ms); 

                result.contentBytes = ms.ToArray(); 
            } 
            else if (result.contentBytes == null) 
                result.contentBytes = File.ReadAllBytes(attachment.contentLocation); 

            result.Set("@odata.type", "#microsoft.graph.fileAttachment"); 

            return result; 
        } 

        /// <summary>
        /// Null becomes an empty string so the body content is never null. Each CRLF becomes a br
        /// tag, so "a\r\nb" turns into "a&lt;br&gt;b"; a lone LF is left unchanged.
        /// </summary>
        string PrepareHtmlBody(string body) 
        { 
            if (body == null) 
                return string.Empty; 

            if (!string.IsNullOrEmpty(body)) 
            { 
                body = body.Replace("\r\n", "<br>"); // Replace new lines by br 
            } 

            return body; 
        } 
    } 
} 
