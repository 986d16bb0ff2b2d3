using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Sends the rules' notification mails through the SMTP server of the service settings (as the console's mailer
    /// does, without its dialogs: a failure comes back in the error text).
    /// </summary>
    internal class Mailer
    {
        public bool SendMail(PolicyManagerSettings settings, MailInfo info, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(settings?.SmtpServerName))
            {
                error = "SMTP server is not configured";
                return false;
            }
            try
            {
                using (MailMessage mm = new MailMessage())
                using (SmtpClient sc = new SmtpClient(settings.SmtpServerName, settings.SmtpPort != 0 ? settings.SmtpPort : 25))
                {
                    mm.From = new MailAddress(settings.SmtpFrom);
                    var recipients = GetAddresses(info.To);
                    var ccRecipients = GetAddresses(info.Cc);
                    var bccRecipients = GetAddresses(info.Bcc);
                    if (recipients.Count == 0 && ccRecipients.Count == 0 && bccRecipients.Count == 0)
                    {
                        error = "No recipients";
                        return false;
                    }
                    foreach (string to in recipients)
                        mm.To.Add(to);
                    foreach (string to in ccRecipients)
                        mm.CC.Add(to);
                    foreach (string to in bccRecipients)
                        mm.Bcc.Add(to);
                    mm.Subject = info.Subject;
                    mm.Body = info.Message;
                    if (!string.IsNullOrWhiteSpace(info.AttachmentPath))
                    {
                        mm.Attachments.Add(new Attachment(info.AttachmentPath));
                    }
                    if (!string.IsNullOrWhiteSpace(settings.SmtpAccountName))
                    {
                        sc.UseDefaultCredentials = false;
                        sc.Credentials = new NetworkCredential(settings.SmtpAccountName, settings.SmtpPassword);
                    }
                    sc.EnableSsl = settings.SmtpEnableSSL;
                    sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                    sc.Send(mm);
                    return true;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SendMail>>");
                error = ex.Message;
                return false;
            }
        }

        private static SortedSet<string> GetAddresses(string list)
        {
            var result = new SortedSet<string>();
            if (!string.IsNullOrWhiteSpace(list))
            {
                foreach (string item in list.Split(';', ','))
                {
                    if (item.Contains("@"))
                        result.Add(item.Trim());
                }
            }
            return result;
        }
    }
}
