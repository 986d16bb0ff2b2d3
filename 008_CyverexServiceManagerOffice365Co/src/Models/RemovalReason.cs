/*
 * Why an item was removed; None is zero, the default value.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public enum RemovalReason
{ 
	None,
	Changed,
	Deleted
}
