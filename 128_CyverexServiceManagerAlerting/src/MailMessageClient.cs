/*
 * Sends alert email from a sender mailbox through Microsoft Graph, with the request service
 * performing every Graph call. The plain overload posts one sendMail action. The attachment
 * overload works in stages: it checks the mailbox send-size limit, folds embedded and linked
 * attachments into the HTML body, and creates a draft. It then adds copied attachments to that
 * draft, either in one request or through a chunked upload session, and sends the draft.
 * Attachment content can come from inline bytes, a local file, or a media path streamed through
 * the request service.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models.Common;
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using Flurl.Http;
using log4net;
using PreMailer.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Net.Http.Headers;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;

namespace Cyverex.ServiceManager.Alerting
{
    public class MailMessageClient : IMailMessageClient
    {
        private readonly ILog logger;
        private readonly IPortalUriFormatter urlFormatter;
        private readonly IRequestService requestService;
        private readonly IQueryFactory queryFactory;

        public MailMessageClient(ILog logger, IPortalUriFormatter urlFormatter, IRequestService requestService, IQueryFactory queryFactory)
        {
            this.logger = logger;
            this.queryFactory = queryFactory;
            this.requestService = requestService;
            this.urlFormatter = urlFormatter;
        }

        public async Task SendAsync(GraphObject sender, IEnumerable<string> recipients, string subject, string body, severity severity)
        {
            var message = new Office365.Contracts.Models.Mail.Message
            {
                subject = subject,
                body = new ItemBody
                {
                    content = body,
                    contentType = BodyType.html,
                },
                importance = severity == severity.high ? GraphImportance.high : GraphImportance.normal,
                toRecipients = recipients.Select(r => new Recipient
                {
                    emailAddress = new EmailAddress
                    {
                        address = r
                    }
                }).ToArray()
            };

            // The action payload holds the message plus saveToSentItems set to false, so no copy
            // is kept in the sender's Sent Items.
            var request = new Dictionary<string, object>()
            {
                { "message", message },
                { "saveToSentItems", false }
            };

            try
            {
                // The action path is the sender's object path followed by the sendMail action
                // name.
                await requestService.ExecuteActionAsync(new[]
                {
                    sender.GetObjectPath(), "microsoft.graph.sendMail"
                }, request);

                logger.Info("Exchange Online message was sent. " + message.subject);

            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception e)
            {
                // The failure is logged with the subject and rethrown unchanged, so callers still
                // receive the original exception.
                logger.Info("Failed to send EXO message. " + message.subject, e);
                throw;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Body edits must happen before the draft is created, because the body is sent with the
        /// draft. Copied attachments must come after it, because they need the draft's id.
        /// </summary>
        public async Task SendAsync(GraphObject sender, IEnumerable<string> recipients, string subject, string body, attachment[] attachments, severity severity)
        {
            var message = new Office365.Contracts.Models.Mail.Message
            {
                subject = subject
            };

            message.body = new ItemBody
            {
                content = body ?? string.Empty,
                contentType = BodyType.html,
            };

            message.importance = severity == severity.high ? GraphImportance.high : GraphImportance.normal;

            // A null recipient list leaves toRecipients null instead of throwing in Select.
            message.toRecipients = recipients?.Select(r => new Recipient
            {
                emailAddress = new EmailAddress
                {
                    address = r
                }
            }).ToArray();

            try
            {
                if (attachments != null)
                {
                    // The size check runs before anything is created, so an over-limit
                    // NotAllowedException leaves no draft behind.
                    await CheckSendLimitAsync(sender, attachments);
                    // Only embedInBody and attachAsLink are handled here, and they change the body
                    // in array order; attachCopy items are skipped until the draft exists.
                    foreach (attachment attachment in attachments)
                    {
                        if (attachment.method == attachmentMethod.embedInBody)
                        {
                            await EmbedAttachmentAsync(attachment, message.body);
                        }
                        else if (attachment.method == attachmentMethod.attachAsLink)
                        {
                            EmbedAttachmentLink(attachment, message.body);
                        }
                    }
                }

                GraphObject response = await this.requestService.CreateAsync(new[] { sender.GetObjectPath(), "messages" }, message);
                logger.Info("Draft email was created: " + message.subject);

                // Every later attachment request and the final send target this draft's path,
                // built from the id returned by the create call.
                string msgPath = GraphPath.Build(sender.GetObjectPath(), "messages", response.GetId());

                if (attachments != null && attachments.Any())
                {
                    foreach (attachment attachment in attachments)
                    {
                        if (attachment.method == attachmentMethod.attachCopy)
                        {
                            long size = await GetAttachmentSizeAsync(attachment);

                            // The threshold is 3,145,728 bytes. A 2 MB file is posted as one
                            // fileAttachment carrying its bytes. A 5 MB file goes through an
                            // upload session instead.
                            if (size < 3 * 1024 * 1024)
                            {
                                FileAttachment fileAttachment = await CreateFileAttachmentAsync(attachment);
                                await this.requestService.CreateAsync(new[] { msgPath, "attachments" }, fileAttachment);
                            }
                            else
                            {
                                await UploadAttachmentAsync(msgPath, attachment, size);
                            }
                        }
                    }
                }

                // The send action runs only after all attachments have been added to the draft.
                await this.requestService.ExecuteActionAsync(GraphPath.Build(msgPath, "microsoft.graph.send"));
                logger.Info("Email was sent: " + message.subject);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception it)
            {
                logger.Warn("Failed to send an email.", it);
                throw;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        private async Task EmbedAttachmentAsync(attachment attachment, ItemBody messageBody)
        {
            // The content type is compared exactly and case-sensitively with "text/html". The
            // .html extension check ignores case.
            bool html = string.Equals(attachment.contentType, "text/html")
                || attachment.name.EndsWith(".html", StringComparison.OrdinalIgnoreCase);

            using var stream = await OpenAttachmentStreamAsync(attachment);

            string content = null;
            if (html)
            {
                // PreMailer moves CSS rules into inline style attributes, so the styling travels
                // with the markup once it is merged into the message body.
                using var inliner = new PreMailer.Net.PreMailer(stream);
                var result = inliner.MoveCssInline();

                content = result.Html;
            }
            else
            {
                using var reader = new StreamReader(stream);
                content = await reader.ReadToEndAsync();
            }

            // Empty content leaves the body untouched. Otherwise the content replaces an empty
            // body, or is appended after a "<br>" separator so no leading break appears.
            if (!string.IsNullOrEmpty(content))
            {
                if (string.IsNullOrEmpty(messageBody.content))
                {
                    messageBody.content = content;
                }
                else
                {
                    messageBody.content += "<br>" + content;
                }
            }
        }

        private void EmbedAttachmentLink(attachment attachment, ItemBody messageBody)
        {
            // A missing location is rejected with the same BadRequestException that
            // OpenAttachmentStreamAsync and CreateReferenceAttachment raise.
            if (string.IsNullOrEmpty(attachment.contentLocation))
            {
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty);
            }

            // Only locations that are not fully qualified are accepted, because the location is
            // handed to the portal formatter as a media reference.
            if (Path.IsPathFullyQualified(attachment.contentLocation))
            {
                throw new BadRequestException(string.Format(Errors.Alerts_AttachmentLocationInvalid, attachment.name ?? attachment.contentLocation));
            }

            // The attachment name is the link text, and the location is used when the name is
            // null.
            messageBody.content += "<br>" + urlFormatter.BuildMediaReference(attachment.contentLocation, attachment.name ?? attachment.contentLocation);
        }

        private async Task UploadAttachmentAsync(string messagePath, attachment attachment, long totalLength)
        {
            // The upload session is declared with the total size up front; each chunk's
            // Content-Range is measured against that same total.
            GraphObject attachmentItem = new GraphObject();
            attachmentItem.Set("attachmentType", "file", false);
            attachmentItem.Set("name", attachment.name, false);
            attachmentItem.Set("size", totalLength, false);

            var requestSession = new Dictionary<string, object>()
            {
                { "attachmentItem", attachmentItem }
            };

            // The action result is converted to UploadSession, and only its uploadUrl is used
            // afterwards.
            UploadSession session = ((await this.requestService.ExecuteActionAsync(new[] { messagePath, "attachments", "microsoft.graph.createUploadSession" }, requestSession)) as GraphObject).ToDerivedType<UploadSession>();

            string url = session.uploadUrl;

            // Chunks are 1,048,576 bytes. For a 5,000,000-byte file that means four full chunks
            // and a final one of 805,696 bytes.
            int chunkSize = 1024 * 1024;

            using var stream = await OpenAttachmentStreamAsync(attachment);

            byte[] chunk = new byte[chunkSize];
            // skip holds the byte offset where the next chunk starts, and it advances by the
            // number of bytes actually read.
            int skip = 0;
            while (true)
            {
                // ReadAsync may return fewer bytes than the buffer holds, so only the count read
                // is passed on, never the buffer length.
                int read = await stream.ReadAsync(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    break;
                }

                // UploadChunkAsync returns false when a response lacks nextExpectedRanges. This
                // ends the loop even if the stream still has bytes.
                if (!await UploadChunkAsync(url, chunk, read, skip, totalLength))
                {
                    break;
                }

                skip += read;
            }
        }

        private async Task<Stream> OpenAttachmentStreamAsync(attachment attachment)
        {
            // The sources are tried in order: inline bytes first, then a local file, then the
            // request service. The caller disposes the returned stream.
            if (attachment.content != null)
            {
                return new MemoryStream(attachment.content);
            }

            if (string.IsNullOrEmpty(attachment.contentLocation))
            {
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty);
            }

            // A location that is either fully qualified or an existing relative file is opened
            // from disk; anything else is fetched through the request service.
            if (Path.IsPathFullyQualified(attachment.contentLocation) || File.Exists(attachment.contentLocation))
            {
                return new FileStream(attachment.contentLocation, FileMode.Open, FileAccess.Read);
            }

            var content = await requestService.GetStreamAsync(attachment.contentLocation, readOnly: true);
            return content.Content;
        }

        private async Task<bool> UploadChunkAsync(string url, byte[] chunk, int length, long skip, long totalLength)
        {
            bool result = false;
            // Content-Range is inclusive. For skip 1,048,576 and length 1,048,576 against a
            // 5,000,000-byte total, the header reads "bytes 1048576-2097151/5000000".
            var request = url.WithHeader(HeaderNames.ContentLength, length)
                .WithHeader(HeaderNames.ContentRange, $"bytes {skip}-{skip + length - 1}/{totalLength}")
                .WithHeader(HeaderNames.ContentType, "application/octet-stream");

            try
            {
                // Only the first length bytes of the reused buffer are sent, so leftover bytes
                // from an earlier, larger chunk are never uploaded.
                var response = await request.PutAsync(new ByteArrayContent(chunk, 0, length)).ReceiveJson<UploadSession>();
                result = response?.nextExpectedRanges != null;
            }
            catch (FlurlHttpException e)
            {
                // When the error body carries a message, it is rethrown as a StatusCodeException
                // with the HTTP status, falling back to BadRequest. Otherwise the original
                // exception propagates.
                UploadFailureResponse details = await e.GetErrorDetailsAsync<UploadFailureResponse>();
                if (details?.error?.message != null)
                {
                    logger.Warn("Failed to upload attachment: " + details.error.message);
                    throw new StatusCodeException(e.Call?.HttpResponseMessage?.StatusCode ?? HttpStatusCode.BadRequest, details.error.message);
                }

                logger.Warn("Failed to upload attachment", e);

                throw;
            }

            return result;
        }

        private async Task CheckSendLimitAsync(GraphObject sender, attachment[] attachments)
        {
            // The check is skipped when every attachment is a link, since links add no bytes to
            // the message.
            if (attachments == null || !attachments.Any(a => a.method != attachmentMethod.attachAsLink))
            {
                return;
            }

            GraphObject mbx = null;
            try
            {
                var path = queryFactory.CreatePath(sender.GetObjectPath());
                // The mailbox path is built from the sender path's tenant id and last key, under
                // the tenants Exchange mailbox branch.
                string tenantPath = GraphPath.Build(GraphPath.MsGraphTenants, path.GetTenantId(), "exchange", "mailbox", path.LastKey);

                // The lookup runs with elevated execution and asks for only maxSendSize and
                // displayName.
                mbx = await requestService.TryGetAsync<GraphObject>(tenantPath, new[] { "maxSendSize", "displayName" }, null, ExecutionFlow.Elevated);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception e)
            {
                /* attachment will fail about the limit anyway */
                logger.Warn("Unable to determine send size limit", e);
            }
#pragma warning restore CA1031 // Do not catch general exception types

            string sendLimit = mbx?.Get<string>("maxSendSize");
            if (string.IsNullOrEmpty(sendLimit))
            {
                logger.Warn("Unable to determine send size limit");
                return;
            }

            /* 35.00 MB (36,700,160 bytes) - we want the bytes part */
            sendLimit = sendLimit.Split("(", StringSplitOptions.None).LastOrDefault();
            // Only digits are kept, so the bytes segment "36,700,160 bytes)" becomes "36700160".
            sendLimit = new string(sendLimit.Where(c => char.IsDigit(c)).ToArray());

            // A limit that cannot be parsed, or that is zero, skips the comparison without
            // throwing.
            if (long.TryParse(sendLimit, out long maxSize) && maxSize > 0)
            {
                long totalSize = 0;
                // Every attachment is summed, embedded ones included. Links count as 0 through
                // GetAttachmentSizeAsync.
                foreach (attachment a in attachments)
                {
                    totalSize += await GetAttachmentSizeAsync(a);
                }

                logger.Warn("Max send size limit: " + maxSize.FormatSize() + " Attachments size: " + totalSize.FormatSize());
                if (totalSize > maxSize)
                {
                    // The error names the sender by its object name, or by the mailbox display
                    // name when the object name is null.
                    throw new NotAllowedException(Errors.Alerting_MsgSizeExceeded, totalSize.FormatSize(), maxSize.FormatSize(), sender.GetObjectName() ?? mbx.Get<string>("displayName"));
                }
            }
        }

        private async Task<long> GetAttachmentSizeAsync(attachment attachment)
        {
            // The size is resolved in order: link as 0, inline byte length, local file length for
            // a fully qualified path, and finally the remote "size" metadata.
            if (attachment.method == attachmentMethod.attachAsLink)
            {
                return 0;
            }

            if (attachment.content != null)
            {
                return attachment.content.Length;
            }

            if (Path.IsPathFullyQualified(attachment.contentLocation))
            {
                return new FileInfo(attachment.contentLocation).Length;
            }

            var fileMeta = await requestService.TryGetAsync<GraphObject>(attachment.contentLocation, new[] { "size" });
            // A missing metadata object or size property yields 0, which makes the attachment
            // count as empty in the limit check and in the 3 MB decision.
            return fileMeta?.Get("size", 0L) ?? 0;
        }

        private ReferenceAttachment CreateReferenceAttachment(attachment attachment)
        {
            if (string.IsNullOrEmpty(attachment.contentLocation))
            {
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty);
            }

            ReferenceAttachment referenceAttachment = new ReferenceAttachment
            {
                name = attachment.name,
                contentType = attachment.contentType,
                providerType = ReferenceAttachmentProvider.other,
                isFolder = false
            };

            // A fully qualified path is copied raw into sourceUrl and a warning is logged. Other
            // locations become portal media URLs.
            if (Path.IsPathFullyQualified(attachment.contentLocation))
            {
                referenceAttachment.sourceUrl = attachment.contentLocation;
                logger.Warn("Unable to send ref attach: " + attachment.contentLocation);
            }
            else
            {
                referenceAttachment.sourceUrl = urlFormatter.FormatMediaUrl(attachment.contentLocation);
            }

            // The @odata.type tag tells Graph to treat the object as a referenceAttachment.
            referenceAttachment.Set("@odata.type", "#microsoft.graph.referenceAttachment", false);
            return referenceAttachment;
        }

        private async Task<FileAttachment> CreateFileAttachmentAsync(attachment attachment)
        {
            FileAttachment result = new FileAttachment
            {
                name = attachment.name,
                contentType = attachment.contentType,
                contentBytes = attachment.content
            };

            // Bytes come from the inline content when present. Otherwise a non-fully-qualified
            // location is streamed from the request service into memory, and a fully qualified
            // path is read from disk.
            if (result.contentBytes == null && !Path.IsPathFullyQualified(attachment.contentLocation))
            {
                using var media = await requestService.GetStreamAsync(attachment.contentLocation, readOnly: true);
                using var ms = new MemoryStream();
                await media.Content.CopyToAsync(ms);
                result.contentBytes = ms.ToArray();
            }
            else if (result.contentBytes == null)
            {
                result.contentBytes = File.ReadAllBytes(attachment.contentLocation);
            }

            // The @odata.type tag marks the object as a fileAttachment for the attachments create
            // call.
            result.Set("@odata.type", "#microsoft.graph.fileAttachment", false);
            return result;
        }
    }
}
