/*
 * Two mail body formats; text is zero and html is one.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail;

public enum BodyType
{
	text,
	html,
}
