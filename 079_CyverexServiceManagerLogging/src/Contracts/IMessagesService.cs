/*
 * Links an IActionMessages source to named objects or unlinks them, and returns the highest
 * severity among messages located by path or by parent id.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface IMessagesService
{
	IActionMessages CreateLinkedMessages(IActionMessages source, params string[] linkedObjects);
	System.Threading.Tasks.Task UnlinkMessagesAsync(params string[] linkedObjects);
	Task<severity> GetHighestSeverityByPathAsync(string messagesPath);
	Task<severity> GetHighestSeverityByParentAsync(string parentId);
}
