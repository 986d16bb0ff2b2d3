using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents the file stream location of reports.
/// </summary>
public interface IReportStorageLocation : IFileStreamLocation
{
}
