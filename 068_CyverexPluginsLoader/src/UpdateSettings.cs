using System;
using System.Collections.Generic;

namespace Cyverex.Plugins.Loader
{
    /// <summary>
    /// Start without a date runs at once; with a date it only schedules the run.
    /// </summary>
    public interface IProductUpdater 
    {
        void Start(UpdateSettings settings);
        void Start(DateTime startAt, UpdateSettings settings);
        void DeleteByTags(Dictionary<string, string> tags);
        void DeleteByName(string name);
        TaskExecutionResult GetExecutionResultByTags(Dictionary<string, string> tags);
    }

    public class UpdateSettings
    {
        /// <summary>
        /// Task name (will be created in 'Root' of the Task Scheduler).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Task description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Task author.
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// The update script to run by the task. 
        /// The script must be a powershell script that invokes the actual update operation to run.
        /// </summary>
        public string Script { get; set; }

        /// <summary>
        /// Max time task can run before system stops it.
        /// </summary>
        public TimeSpan MaxDuration { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// Path to the folder where the Update Script file is created while preparing to start the task. 
        /// The Script is a subject for length limitation, so it cannot be passed as is to the Action to execute.
        /// Needs to be writable for the host process.
        /// </summary>
        public string WorkingFolder { get; set; }

        /// <summary>
        /// Optional tags that can help identify the task. Will be stringifyed and saved as task data.
        /// </summary>
        public Dictionary<string,string> Tags = new Dictionary<string, string>();        
    }
}
