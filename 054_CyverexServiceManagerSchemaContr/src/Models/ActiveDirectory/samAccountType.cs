/*
 * Not flags: related members share a top hex digit and differ by small offsets, such as userObject
 * 0x30000000 and machineAccount 0x30000001; none is -1, not zero.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum samAccountType
{
    none = -1,

    domainObject = 0,
    groupObject = 0x10000000,
    nonSecurityGroupObject = 0x10000001,
    aliasObject = 0x20000000,
    nonSecurityAliasObject = 0x20000001,
    userObject = 0x30000000,
    machineAccount = 0x30000001,
    trustAccount = 0x30000002,
    applicationDefinedBasicGroup = 0x40000000,
    applicationDefinedQueryGroup = 0x40000001
}
