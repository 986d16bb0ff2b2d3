/*
 * Extends IVariableFormatter with one async method that turns subject, body, importance, mentions
 * and attachments into a Teams ChatMessage.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ITeamsFormatter : IVariableFormatter
    {
        Task<ChatMessage> FormatMessageAsync(string subject, string body, importance importance, IEnumerable<mention> mentions, IEnumerable<attachment> attachments);
    }
}
