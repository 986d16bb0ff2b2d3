/*
 * Providers a reference attachment may point to; other is zero.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail;

public enum ReferenceAttachmentProvider
{
	other,
	oneDriveBusiness,
	oneDriveConsumer,
	dropbox,
}
