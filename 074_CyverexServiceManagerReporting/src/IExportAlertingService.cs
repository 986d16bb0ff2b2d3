/*
 * Declares asynchronous notifications for an export report's creation, completion and download.
 */
namespace Cyverex.ServiceManager.Reporting;
public interface IExportAlertingService
{
	Task OnCreationAsync(string reportId, string jobInstanceId);
	Task OnCompletionAsync(string reportId);
	Task OnDownloadAsync(string reportId, string callerId);
}
