/*
 * Device management authorities with explicit values; Unknown is zero and the default.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public enum MdmAuthority
{
	Unknown = 0,
	Intune = 1,
	Sccm = 2,
	Office365 = 3,
}
