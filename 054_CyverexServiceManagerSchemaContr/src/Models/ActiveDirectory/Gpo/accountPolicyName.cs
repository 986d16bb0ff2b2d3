/*
 * Fourteen setting names numbered 0 to 13 in declaration order, so MaxClockSkew is 13; reordering
 * members renumbers every member after the move.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum accountPolicyName
{
    MinimumPasswordAge,
    MaximumPasswordAge,
    MinimumPasswordLength,
    PasswordHistorySize,
    PasswordComplexity,
    ClearTextPassword,
    LockoutBadCount,
    ResetLockoutCount,
    LockoutDuration,
    TicketValidateClient,
    MaxServiceAge,
    MaxTicketAge,
    MaxRenewAge,
    MaxClockSkew
}
