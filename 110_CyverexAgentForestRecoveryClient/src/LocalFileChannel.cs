/*
 * Serves agent commands from JSON files in a local drop directory, turning each one into a command
 * through the command converter. GetCommandAsync returns the first file that converts and puts its
 * path in the command Id. StartCommandAsync then renames the file at context.Id so later polls
 * stop matching it. Results, failures and reports go into sibling files named after context.Name.
 * State, settings, stop and DNS calls return fixed values.
 */
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client
{

  public class LocalFileChannel(ILog log, ICommandConverter commandConverter) : ICommunicationChannel
  {
    /// <summary>
    /// The assembly's own folder, so DropDirPath defaults to a "DropDir" subfolder beside the
    /// binaries.
    /// </summary>
    private static string Location => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

    public string DropDirPath { get; set; } = Path.Combine(Location, "DropDir");


    private log4net.ILog _log = log;
    private readonly ICommandConverter commandConverter = commandConverter;

    public async Task<Cyverex.Agent.ForestRecovery.Contracts.Command?> GetCommandAsync(int longPollInterval = 0, CancellationToken cancellationToken = default)
    {
      // Creating the folder first keeps enumeration from throwing on a fresh install; the call
      // does nothing if the folder already exists.
      Directory.CreateDirectory(DropDirPath);
      Cyverex.Agent.ForestRecovery.Contracts.Command? result = null;

      // Picks the first readable json file per call, in whatever order the file system returns them.
      foreach (var file in Directory.EnumerateFiles(DropDirPath, "*.json"))
      {
        // A file that cannot be read, parsed or converted is logged and skipped, and the loop
        // moves on to the next file.
        try
        {
          _log.Debug("Reading file " + file);
          using (StreamReader strm = File.OpenText(file))
          {
            var json = await strm.ReadToEndAsync();
            _log.Debug("Deserialize file " + file);
            var cmd = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentCommand>(json);
            result = await this.commandConverter.CreateCommandAsync(cmd);
            // The file path becomes the command Id, and StartCommandAsync treats context.Id as the
            // path to rename.
            result.Id = file;

          }
        }
        catch (Exception ex)
        {
          _log.Warn("Cannot read file " + file, ex);
        }
        if (result != null)
        {
          break;
        }
      }

      // Null when no file yields a command.
      return result;
    }

    public async Task StartCommandAsync(IWorkflowContext context)
    {
      _log.Debug("Start Command " + context.Name);
      var file = context.Id;
      // Allows up to 100 attempts, pausing 100 ms after each IOException, such as when another
      // process holds the file.
      int retries = 100;

      while (retries-- > 0)
      {
        try
        {
          if (File.Exists(file))
          {
            _log.Debug("Renaming file " + file);
            // The "D" Guid format starts with hex digits, so "cmd.json" becomes, say,
            // "cmd.json.3fa", which no longer matches "*.json".
            File.Move(file, file + "." + Guid.NewGuid().ToString("").Substring(0, 3));
          }
        }
        catch (IOException ex)
        {
          _log.Warn(ex);
          await Task.Delay(100);
        }
      }
    }
    public async Task CompleteCommandAsync(IWorkflowContext context, IEnumerable<Cyverex.Agent.ForestRecovery.Contracts.ActionResult> results)
    {
      foreach (var item in results)
      {
        this._log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(item) ?? "");
      }
      using StreamWriter strm = File.CreateText(Path.Combine(DropDirPath, context.Name + ".result"));
      await strm.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(results));
    }
    public async Task FailCommandAsync(IWorkflowContext context, Exception ex)
    {
      using StreamWriter strm = File.CreateText(Path.Combine(DropDirPath, context.Name + ".failed"));
      // The exception is wrapped in ExceptionWrapper before it is serialized.
      await strm.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new ExceptionWrapper<Exception>(ex)));

    }

    public Task<OperationState> GetCommandStateAsync(IWorkflowContext context, OperationState? except = default, int longPollInterval = 0, CancellationToken cancellationToken = default)
    {
      // Always reports Started, whatever the arguments.
      return Task.FromResult(OperationState.Started);
    }

    public async Task ReportMessageAsync(IWorkflowContext context, string message, Severity severity)
    {
      _log.Info("Report: " + message);
      try
      {
        // Appends one line per call, such as "Warning: disk low"; write errors are logged rather
        // than thrown.
        await File.AppendAllLinesAsync(Path.Combine(DropDirPath, context.Name + ".report"), [$"{severity}: {message}"], Encoding.UTF8);
      }
      catch (Exception ex)
      {
        _log.Error(ex);
      }

    }

    public Task<AgentSettings> UpdateAgentDetailsAsync(CancellationToken cancellationToken)
    {
      return Task.FromResult(new AgentSettings());
    }

    public Task StopAgentAsync(string reason, string id)
    {
      return Task.CompletedTask;
    }
    public Task<string[]> ResolveDnsAsync(string name, ipAddressType type)
    {
      return Task.FromResult(Array.Empty<string>());
    }
  }

}
