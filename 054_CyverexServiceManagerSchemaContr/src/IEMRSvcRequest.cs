/*
 * Enums for IP address kinds, two legacy severity scales, the current severity scale, and whether
 * a value is present.
 */
namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// As flags, kinds can combine: V4 | V6 is 3.
/// </summary>
[System.Flags]
public enum ipAddressType
{
    V4 = 1,
    V6 = 2,
    V6Literal = 4
}

public enum legacySeverity
{
    none = 0,
    informational = 1,
    low = 2,
    medium = 3,
    high = 4,
    error = 5,
    warning = 6
}

/// <summary>
/// Multiplying a legacySeverity by 1000 does not convert it: error 5 becomes 5000, which is warning
/// here.
/// </summary>
public enum legacySeverity2
{
    none = 0,
    informational = 1000,
    low = 2000,
    medium = 3000,
    high = 4000,
    warning = 5000,
    error = 6000
}

public enum severity
{
    none = 0,
    debug = 1000,
    informational = 2000,
    success = 3000,
    warning = 4000,
    error = 5000,
    low = 6000,
    medium = 7000,
    high = 8000,
    critical = 9000
}

public enum valuePresence
{
    absent = 0,
    present = 1
}
