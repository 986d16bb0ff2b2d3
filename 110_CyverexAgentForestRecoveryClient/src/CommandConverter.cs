/*
 * Turns a deserialized AgentCommand into a Command whose parameters start as the command's
 * auxData. It then adds the values of the command's own properties, but only those that the
 * workflow context parameters know by name and accept as compatible. A null input gives a
 * completed task whose result is null.
 */
using log4net;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client;

public class CommandConverter : ICommandConverter
{
    private readonly ILog log;
    private readonly IWorkflowContextParams contextParams;

    public CommandConverter(ILog log, IWorkflowContextParams contextParams)
    {
        this.log = log;
        this.contextParams = contextParams;
    }
    
    public Task<Command> CreateCommandAsync(AgentCommand taskCommand)
    {
        return taskCommand == null ? Task.FromResult<Command>(null) : Task.FromResult(ConvertCommand(taskCommand));
    }

    private Command ConvertCommand(AgentCommand taskCommand)
    {
        var cmd = new Command
        {
            Id = taskCommand.id,
            Name = taskCommand.name,
            Parameters = taskCommand.auxData,
        };

        foreach (var prop in taskCommand.GetType().GetProperties())
        {
            // Existing auxData keys take priority. A property is added only when its name is not
            // already a parameter, the context defines it, its value is non-null and the context
            // accepts that value. A failure on one property is logged and the loop moves on to the
            // next.
            if (!cmd.Parameters.ContainsKey(prop.Name) && contextParams.GetParam(prop.Name) != null)
            {
                try
                {
                    var value = prop.GetValue(taskCommand);
                    if (value == null)
                    {
                        continue;
                    }

                    if (!contextParams.IsCompatible(prop.Name, value))
                    {
                        continue;
                    }

                    cmd.Parameters.TryAdd(prop.Name, value);
                }
                catch (Exception ex)
                {
                    log.Warn($"Failed to set cmd value {prop.Name}: {ex.Message}");
                }
            }
        }

        return cmd;
    }
}
