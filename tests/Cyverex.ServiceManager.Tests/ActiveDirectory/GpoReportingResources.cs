namespace Microsoft.GroupPolicy.Reporting.Resources;

/// <summary>
/// The resource lookup of the reporting library, which the GPO converters call in the assembly of the report they
/// convert; for the report types of the tests each label is its resource name.
/// </summary>
public static class ResourcesUtil
{
    public static string GetString(string key) => key;
}
