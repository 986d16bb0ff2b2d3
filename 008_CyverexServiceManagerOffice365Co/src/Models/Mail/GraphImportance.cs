/*
 * Mail importance levels ordered low, normal, high, as zero to two.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail;

public enum GraphImportance
{
	low,
	normal,
	high,
}
