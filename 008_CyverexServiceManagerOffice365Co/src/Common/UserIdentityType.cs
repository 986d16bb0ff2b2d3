/*
 * Lists four kinds of user identity, named in lowercase camel case.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Common;

public enum UserIdentityType
{
	aadUser,
	onPremiseAadUser,
	anonymousGuest,
	federatedUser,
}
