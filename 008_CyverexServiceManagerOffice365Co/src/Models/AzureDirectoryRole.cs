/*
 * Lists five directory roles; members take default values zero to four.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public enum AzureDirectoryRole
{
	GlobaAdmin,
	GlobaReader,
	SecurityReader,
	DirectoryReader,
	TeamsAdmin
}
