/*
 * Declares async callbacks for an alert's creation, update and deletion, each given an owner id;
 * deletion receives only the alert id, not the object.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertNotificationService
    {
        Task OnCreateAsync(GraphObject alert, string ownerId);

        Task OnUpdateAsync(GraphObject alert, string alertId, string ownerId);

        Task OnDeleteAsync(string alertId, string ownerId);
    }
}
