namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

/// <summary>
/// Defines for group category
/// </summary>
public enum groupCategory : uint
{
    /// <summary>
    /// Backed by uint. securityGroup is the top bit only, so it never overlaps a groupScope bit and
    /// the two can be ORed.
    /// </summary>
    distributionGroup = 0,
    securityGroup = 0x80000000
}
