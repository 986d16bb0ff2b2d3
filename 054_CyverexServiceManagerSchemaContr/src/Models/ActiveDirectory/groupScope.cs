namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

/// <summary>
/// Defines values for group types as AD would expose them
/// </summary>
/// <remarks>
/// The type is represented as a flag, but in fact we are dealing with
/// an enumeration only (only one bit can be specified at the time).
/// The concept has been left open to enable bit operation in the future.
/// </remarks>
[Flags]
public enum groupScope : uint
{
    /// <summary>
    /// Single bits from 0x1 to 0x20. No member is 0, so default(groupScope) has no name.
    /// </summary>
    builtInGroup = 0x00000001,

    globalGroup = 0x00000002,

    domainLocalGroup = 0x00000004,

    universalGroup = 0x00000008,

    azManBasicGroup = 0x010,

    azManQueryGroup = 0x020
}
