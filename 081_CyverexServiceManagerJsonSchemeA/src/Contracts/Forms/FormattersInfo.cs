namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;

/// <summary>
/// Formatter named by a format-value annotation; parsed by name and mapped by name onto the
/// client-side Formatters, so both lists keep the same names.
/// </summary>
public enum FormattersInfo
{
    FileSize,
    Duration,
    Relativetime,
    FileTime,
    DateTime
}
