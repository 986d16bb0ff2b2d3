/*
 * Sends one email over SMTP from connection settings and a MailInfo, and returns true only after
 * the send call completes. Recipient strings are split, filtered, trimmed and deduplicated before
 * being added to the message. An exception during the attempt is caught and shown in a message box
 * on the main window instead of reaching the caller. The wait cursor is set before the attempt.
 */
using System;
using System.Net.Mail;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Windows;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;

namespace Cyverex.PolicyManagerUI
{
	/// <summary>
	/// Класс для отсылки почты
	/// </summary>
	internal class Mailer
	{
		/// <summary>
		/// Отсылка email
		/// </summary>
		/// <param name="info">Данные по письму</param>
		/// <param name="settings">настройки подключения к SMTP серверу</param>
		public static bool SendMail(Cyverex.PolicyManager.Common.PolicyManagerSettings settings, MailInfo info)
		{
			// Without a server name nothing is tried and false is returned, with no message shown.
			if (String.IsNullOrWhiteSpace(settings.SmtpServerName))
			{
				return false;
			}
			Cursor.Current = Cursors.WaitCursor;
			// Both objects are disposed on every exit, including the returns inside the try; a
			// port of 0 falls back to 25.
			using (MailMessage mm = new MailMessage())
			using (SmtpClient sc = new SmtpClient(settings.SmtpServerName, settings.SmtpPort != 0 ? settings.SmtpPort : 25))
			{

				try
				{
					mm.From = new MailAddress(settings.SmtpFrom);

					#region Обработка списков получателей

					var recipients = new SortedSet<string>();
					var ccRecipients = new SortedSet<string>();
					var bccRecipients = new SortedSet<string>();

					if (!String.IsNullOrWhiteSpace(info.To))
					{
						string[] tmp = info.To.Split(';', ',');
						foreach (string item in tmp)
						{
							if (item.Contains("@"))
							{
								recipients.Add(item.Trim());
							}
						}
					}

					if (!String.IsNullOrWhiteSpace(info.Cc))
					{
						string[] tmp = info.Cc.Split(';', ',');
						foreach (string item in tmp)
						{
							if (item.Contains("@"))
							{
								ccRecipients.Add(item.Trim());
							}
						}
					}

					if (!String.IsNullOrWhiteSpace(info.Bcc))
					{
						string[] tmp = info.Bcc.Split(';', ',');
						foreach (string item in tmp)
						{
							if (item.Contains("@"))
							{
								bccRecipients.Add(item.Trim());
							}
						}
					}

					// If filtering left no address in any of the three lists, no message is sent
					// and false is returned.
					if (recipients.Count == 0 && ccRecipients.Count == 0 && bccRecipients.Count == 0)
					{
						return false;
					}

					foreach (string to in recipients)
					{
						mm.To.Add(to);
					}
					foreach (string to in ccRecipients)
					{
						mm.CC.Add(to);
					}
					foreach (string to in bccRecipients)
					{
						mm.Bcc.Add(to);
					}

					#endregion

					mm.Subject = info.Subject;
					mm.Body = info.Message;

					if (!String.IsNullOrWhiteSpace(info.AttachmentPath))
					{
						Attachment attachment = new Attachment(info.AttachmentPath);
						mm.Attachments.Add(attachment);
					}

					sc.Port = settings.SmtpPort != 0 ? settings.SmtpPort : 25;

					// Explicit credentials replace the defaults only when an account name is
					// given.
					if (!string.IsNullOrWhiteSpace(settings.SmtpAccountName))
					{
						sc.UseDefaultCredentials = false;
						sc.Credentials = new NetworkCredential(settings.SmtpAccountName, settings.SmtpPassword);
					}

					if (settings.SmtpEnableSSL)
					{
						sc.EnableSsl = true;
					}

					sc.DeliveryMethod = SmtpDeliveryMethod.Network;
					sc.Send(mm);
					Cursor.Current = Cursors.Default;
					return true;
				}
				catch (Exception ex)
				{
					// The shown text is the exception message, plus an extra resource hint when
					// the server name contains one particular mail domain.
					var sb = new StringBuilder(ex.Message);
					if (settings.SmtpServerName.Contains("gmail.com"))
					{
						sb.AppendLine(Resources.Error_SmtpGmail);
					}
					Cursor.Current = Cursors.Default;
					FlatMessageBoxViewModel.Show(System.Windows.Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, sb.ToString());
				}
				return false;

			}
		}
	}
}
