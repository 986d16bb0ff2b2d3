/*
 * Extends IAlertingConnector with a Teams send that carries mentions, attachments and an explicit
 * team and channel.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ITeamsConnector : IAlertingConnector
    {
        Task SendMessageAsync(string subject, string body, IEnumerable<mention> mentions, IEnumerable<attachment> attachments, string team, string channel);
    }
}
