/*
 * Builds and sends HTML mail through System.Net.Mail.SmtpClient. A new client and message are
 * created for each send and disposed when the call ends. CreateMessage turns the body into HTML,
 * sets the priority from the severity, and requires at least one recipient. The attachment
 * overload then handles each attachment by its method. Embedded ones are read, with HTML having
 * its CSS inlined, and appended to the body. Link ones become media references built by the URI
 * formatter, and all others become real mail attachments. Attachment bytes come from inline
 * content, a local file, or the request service, in that order of preference. Send failures are
 * logged and rethrown unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Alerting.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using MoreLinq;
using PreMailer.Net;

namespace Cyverex.ServiceManager.Alerting
{
    public class SmtpMailClient : ISmtpMessageClient
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IPortalUriFormatter urlFormatter;

        public SmtpMailClient(ILog logger, IRequestService requestService, IPortalUriFormatter urlFormatter)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.urlFormatter = urlFormatter;
        }

        public async Task SendAsync(string server, int port, bool useSsl, int timeoutSeconds, NetworkCredential credentials, string sender, System.Collections.Generic.IEnumerable<string> recipients, string subject, string body, severity severity)
        {
            using var nativeClient = new SmtpClient(server);
            
            // A port of 0 leaves the SmtpClient's default port in place.
            if (port != 0)
                nativeClient.Port = port;

            nativeClient.Credentials = credentials;            
            nativeClient.EnableSsl = useSsl;

            // The message is built outside the try, so a missing-recipient error from
            // CreateMessage propagates without being logged here.
            using var message = CreateMessage(sender, recipients, subject, body, severity);

            try
            {
                await nativeClient.SendMailAsync(message);

                logger.Info($"SMTP message was sent. {message.Subject}");
            }
            catch (Exception ex)
            {
                logger.Info($"Failed to send SMTP message. {message.Subject}", ex);

                throw;
            }
        }

        public async Task SendAsync(string server, int port, bool useSsl, int timeoutSeconds, NetworkCredential credentials, string sender, System.Collections.Generic.IEnumerable<string> recipients, string subject, string body, attachment[] attachments, severity severity)
        {
            using var nativeClient = new SmtpClient(server);
           
            if (port != 0)
                nativeClient.Port = port;

            nativeClient.Credentials = credentials;            
            nativeClient.EnableSsl = useSsl;
            // SmtpClient.Timeout is in milliseconds; for example, 30 seconds becomes 30000.
            nativeClient.Timeout = timeoutSeconds * 1000;

            using var message = CreateMessage(sender, recipients, subject, body, severity);

            try
            {
                if (attachments != null)
                {
                    // Attachments are handled in array order, so embedded content and links appear
                    // in the body in that same order.
                    foreach (var attachment in attachments)
                    {
                        if (attachment.method == attachmentMethod.embedInBody)
                        {
                            var inlineContent = await GetAttachmentContentAsync(attachment);

                            // Embedded content that comes back empty adds nothing to the body.
                            if (!string.IsNullOrEmpty(inlineContent))
                            {
                                // An empty body is replaced by the content, which avoids a leading
                                // "<br>" separator.
                                if (string.IsNullOrEmpty(message.Body))
                                {
                                    message.Body = inlineContent;
                                    continue;
                                }

                                message.Body += "<br>" + inlineContent;
                            }

                            continue;
                        }

                        if (attachment.method == attachmentMethod.attachAsLink)
                        {
                            if (string.IsNullOrEmpty(attachment.contentLocation))
                                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty);

                            // Only relative locations can become links; a fully qualified local
                            // path is rejected, using the attachment's name in the error when it
                            // has one.
                            if (Path.IsPathFullyQualified(attachment.contentLocation))
                                throw new BadRequestException(string.Format(Errors.Alerts_AttachmentLocationInvalid, attachment.name ?? attachment.contentLocation));

                            message.Body += "<br>" + urlFormatter.BuildMediaReference(attachment.contentLocation, attachment.name ?? attachment.contentLocation);

                            continue;
                        }

                        // Any other method attaches the content as a file; disposing the
                        // MailMessage also disposes its attachments and their streams.
                        var messageAttachment = new System.Net.Mail.Attachment(
                            await OpenAttachmentStreamAsync(attachment),
                            attachment.name, attachment.contentType
                            );

                        message.Attachments.Add(messageAttachment);
                    }
                }

                await nativeClient.SendMailAsync(message);

                logger.Info($"SMTP message was sent. {message.Subject}");
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to send an SMTP message.", ex);

                throw;
            }
        }

        private async Task<string> GetAttachmentContentAsync(attachment attachment)
        {
            // An attachment counts as HTML when its content type is exactly "text/html"
            // (case-sensitive) or its name ends in ".html" in any case.
            var isHtml = string.Equals(attachment.contentType, "text/html")
                || (attachment.name?.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ?? false);

            using var attachmentStream = await OpenAttachmentStreamAsync(attachment);

            if (isHtml)
            {
                using var mailBuilder = new PreMailer.Net.PreMailer(attachmentStream);

                // PreMailer copies stylesheet rules into inline style attributes and drops the
                // style elements.
                var inlineResult = mailBuilder.MoveCssInline(
                    removeStyleElements: true);

                return inlineResult.Html;
            }

            using var reader = new StreamReader(attachmentStream);

            return await reader.ReadToEndAsync();
        }

        private async Task<Stream> OpenAttachmentStreamAsync(attachment attachment)
        {
            // Inline bytes take precedence; a content location is consulted only when content is
            // null.
            if (attachment.content != null)
                return new System.IO.MemoryStream(attachment.content);

            if (string.IsNullOrEmpty(attachment.contentLocation))
                throw new BadRequestException(Errors.Alerts_AttachmentLocationEmpty);

            // A fully qualified path, or any location that exists as a file relative to the
            // working directory, is opened from disk read-only.
            if (Path.IsPathFullyQualified(attachment.contentLocation) || File.Exists(attachment.contentLocation))
                return new System.IO.FileStream(attachment.contentLocation, FileMode.Open, FileAccess.Read);

            // Any other location is fetched as a stream through the request service.
            var response = await requestService.GetStreamAsync(attachment.contentLocation, readOnly: true);

            return response.Content;
        }

        private MailMessage CreateMessage(
            string sender, 
            System.Collections.Generic.IEnumerable<string> recipients, 
            string subject, 
            string body, 
            severity severity)
        {
            // The body is always treated as HTML, and the priority comes from the severity's
            // mapping.
            var message = new MailMessage()
            {
                Subject = subject,
                IsBodyHtml = true,
                Body = PrepareHtmlBody(body),
                Priority = severity.ToMailPriority()
            };

            // The sender fills both the Sender and the From fields; a null sender leaves both
            // unset.
            if (sender != null)
            {
                message.Sender = new MailAddress(sender);
                message.From = new MailAddress(sender);
            }                

            // A null or empty recipient list fails with a BadRequestException that has no message.
            if (recipients == null || !recipients.Any())
                throw new BadRequestException();

            recipients.ForEach(a => message.To.Add(a));

            return message;
        }

        private string PrepareHtmlBody(string body)
        {
            // A null body becomes an empty string, which lets embedded attachments replace it
            // outright.
            if (body == null)
                return string.Empty;

            if (!string.IsNullOrEmpty(body))
                body = body.Replace("\r\n", "<br>");

            return body;
        }
    }
}
