/*
 * Declares the asynchronous conversion of an incoming AgentCommand into a Command.
 */
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Contracts;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

public interface ICommandConverter
{
    Task<Command> CreateCommandAsync(AgentCommand taskCommand);
}
