/*
 * Runs a product update PowerShell script as a Windows Task Scheduler task under SYSTEM, and later
 * finds, inspects or removes such tasks. CreateTask writes the script into the working folder and
 * stores the tags as JSON in the task's Data. It then registers the definition under
 * settings.Name, replacing any task with that name. Start without a time runs the task at once;
 * with a time, the trigger starts it. Tag lookups parse Data back through MatchTags, and each
 * public method opens and disposes its own TaskService.
 */
using Microsoft.Win32.TaskScheduler;
using Task = Microsoft.Win32.TaskScheduler.Task;
using log4net;
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.Plugins.Loader
{
    /// <summary>
    /// These values are derived from the task's last result code and last run time in
    /// CreateExecutionResult.
    /// </summary>
    public enum TaskExecutionState {notRun, running, finished, error}

    /// <summary>
    /// Provides an option to update a product by starting an update script using task scheduler.
    /// </summary>
    public class ProductUpdater : IProductUpdater
    {
        private ILog _logger = null;

        /// <param name="logger">Optional logger, default = log4net.LogManager.GetLogger(typeof(ProductUpdater))</param>
        public ProductUpdater(ILog logger = null)
        {
            _logger = logger ?? LogManager.GetLogger(typeof(ProductUpdater));
        }

        public void Start(UpdateSettings settings)
        {
            // DateTime.MinValue marks an immediate run: CreateTask then allows demand start and
            // puts the trigger window in the past.
            var task = CreateTask(DateTime.MinValue, settings);

            _logger.Info("Starting scheduled task");
            task.Run();
        }

        public void Start(DateTime startAt, UpdateSettings settings)
        {
            CreateTask(startAt, settings);
        }

        private Task CreateTask(DateTime startAt, UpdateSettings settings)
        {
            _logger.Info($"Creating scheduled task to start at {startAt}");
            using var taskService = new TaskService();
            
            TaskDefinition task = taskService.NewTask();
            
            task.RegistrationInfo.Author = settings.Author;
            task.RegistrationInfo.Description = settings.Description;
            // The tags are stored as JSON so that MatchTags can read them back. A task with null
            // or empty tags gets empty Data, which only an empty tag query matches.
            task.Data = (settings.Tags?.Count ?? 0) > 0 ? JsonConvert.SerializeObject(settings.Tags) : ""; 

            // Demand start is enabled only for the immediate variant, because that variant
            // launches the task with Run.
            task.Settings.AllowDemandStart = (startAt == DateTime.MinValue);
            task.Settings.AllowHardTerminate = false;
            task.Settings.DeleteExpiredTaskAfter = TimeSpan.FromDays(7);
            task.Settings.ExecutionTimeLimit = settings.MaxDuration;
            // If a run fails, the scheduler retries it up to 10 times, one minute apart.
            task.Settings.RestartCount = 10;
            task.Settings.RestartInterval = TimeSpan.FromMinutes(1);
            task.Settings.StartWhenAvailable = true;
            task.Principal.LogonType = TaskLogonType.ServiceAccount;
            task.Principal.RunLevel = TaskRunLevel.Highest;
            task.Settings.Enabled = true;

            //There is a limit on how much data can be passed via action call - so better make a script file and pass it

            var scriptName = ".update.ps1";
            // The same file name is used every time, so each registration overwrites the previous
            // script. The action gives the bare name and sets the working folder as the start
            // directory so that the name resolves.
            File.WriteAllText(Path.Combine(settings.WorkingFolder, scriptName), settings.Script);

            var args = $"-NonInteractive -ExecutionPolicy RemoteSigned -File {scriptName}";
            task.Actions.Add(new ExecAction("powershell.exe", args, settings.WorkingFolder));
            
            //The trigger controls the task execution schedule.
            TimeTrigger trigger = new TimeTrigger();
            if (startAt == DateTime.MinValue)
            {
                //task is triggered manually, but previous interval has passed already
                trigger.StartBoundary = DateTime.Now.AddDays(-2);
                trigger.EndBoundary = DateTime.Now.AddDays(-1);
            }
            else
            {
                //set schedule as duration from start at
                trigger.StartBoundary = startAt;
                // The task fires at startAt. EndBoundary one day later is the expiry that
                // DeleteExpiredTaskAfter counts its seven days from.
                trigger.EndBoundary = startAt.AddDays(1);
            }
            task.Triggers.Add(trigger);

            // The task is registered for the SYSTEM account with S4U logon and no password.
            return taskService.RootFolder.RegisterTaskDefinition(
                settings.Name, 
                task, 
                TaskCreation.CreateOrUpdate, 
                "SYSTEM",
                null,
                TaskLogonType.S4U,
                null);
        }

        public TaskExecutionResult GetExecutionResultByTags(Dictionary<string, string> tags)
        {
            _logger.Info("Get task execution result by tags");
            using var taskService = new TaskService();
            // Only the first matching task is used, and null tags match any task. If nothing
            // matches, the result is null.
            var task = taskService.RootFolder.EnumerateTasks(t => (tags == null || MatchTags(t.Definition.Data, tags))).FirstOrDefault();
            return task != null ? CreateExecutionResult(task) : null;
        }

        private TaskExecutionResult CreateExecutionResult(Task task) 
        {
            TaskExecutionState state = TaskExecutionState.error;
            
            // Not-run codes, or a last run year before 2022, are checked first. For example, a
            // result of 0 with a run year of 1999 gives notRun, not finished. Any code that is not
            // listed here, such as a failing script's exit code, stays error.
            if (task.LastTaskResult == 0x00041300 || //SCHED_S_TASK_READY
                task.LastTaskResult == 0x00041303 || //SCHED_S_TASK_HAS_NOT_RUN
                task.LastTaskResult == 0x00041305 || //SCHED_S_TASK_NOT_SCHEDULED
                task.LastTaskResult == 0x00041325 || //SCHED_S_TASK_QUEUED
                task.LastRunTime.Year < 2022 //Did not have correct last run time because the task actually did not run probably.
                )
            {
                state = TaskExecutionState.notRun;
            }
            else if (task.LastTaskResult == 0x00041301) //SCHED_S_TASK_RUNNING
            {
                state = TaskExecutionState.running;
            }
            else if (task.LastTaskResult == 0 || //0x0 task ended with success code
                     task.LastTaskResult == 0x00041306 || //SCHED_S_TASK_TERMINATED
                     task.LastTaskResult == 0x00041304) //SCHED_S_TASK_NO_MORE_RUNS
            {
                state = TaskExecutionState.finished;
            } 

            return new TaskExecutionResult(state, task.LastTaskResult);
        }

        public void DeleteByTags(Dictionary<string, string> tags)
        {
            _logger.Info("Removing scheduled task by tags");
            using var taskService = new TaskService();
            // The matches are collected into an array before any deletion, so the folder is not
            // changed while it is being enumerated. With null tags, every task in the root folder
            // is deleted.
            var deleteTasks = taskService.RootFolder.EnumerateTasks(task => (tags == null || MatchTags(task.Definition.Data, tags))).ToArray();
            foreach (var task in deleteTasks)
            {
                // Passing false means a task that no longer exists is ignored instead of raising
                // an exception.
                taskService.RootFolder.DeleteTask(task.Name, false);
            }            
        }

        public void DeleteByName(string name)
        {
            _logger.Info("Removing scheduled task by name " + name);
            using var taskService = new TaskService();
            taskService.RootFolder.DeleteTask(name, false);
        }

        // Utility

        private bool MatchTags(string data, Dictionary<string, string> tags) 
        {
            //Try parse task tags - it should be JSON.

            Dictionary<string, string> tagsData = null;

            // Only text that begins with "{" is parsed. Malformed JSON is swallowed and treated
            // the same as having no tags.
            if (data?.TrimStart().StartsWith("{") == true) 
            {
                try
                {
                    tagsData = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                }
                catch {}
            }

            tagsData ??= new Dictionary<string, string>();

            //Each requested tag key must exist in task data and match the value.
  
            return tags.All((tag) => tagsData.TryGetValue(tag.Key, out string value) && (value == tag.Value));
        }
    }
}
