/*
 * Declares asynchronous operations to update a credential's alert at a given severity, or dismiss
 * it by credential ID.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Configuration.Contracts;

public interface ICredentialsAlerts
{
    Task UpdateAlertAsync(GraphObject credentials, severity healthSeverity);

    Task DismissAlertAsync(string credentialsId);
}
