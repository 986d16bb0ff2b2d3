/*
 * Formatter names, each equal to its own member name, passed as Bind's second argument to give
 * placeholders such as "{x|FileSize}".
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class BuiltinFormatters
{
    public const string FileSize = nameof(FileSize);
    public const string Severity = nameof(Severity);
    public const string DateTime = nameof(DateTime);
    public const string StorageSpace = nameof(StorageSpace);
    public const string CutLastSegment = nameof(CutLastSegment);
}
