/*
 * Represents a scheduled task preference as a Newtonsoft.Json schema contract. It pairs command
 * details held as strings (application, arguments, start folder and comment) with nullable switch
 * values for run conditions and a string array of triggers. The constructor fixes the object type,
 * and all properties delegate storage to the GetMember and SetMember extension helpers.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoScheduledTasksPreference : gpoPreference
    {
        public gpoScheduledTasksPreference()
        {
            // The type is set here, before any initializer assignments run.
            this.SetObjectType("microsoft.ad.gpoScheduledTasksPreference");
        }

        public string appName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string args
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string startIn
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string comment
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? enabled
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? deleteWhenDone
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? startOnlyIfIdle
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? stopOnIdleEnd
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? noStartIfOnBatteries
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? stopIfGoingOnBatteries
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchValue? systemRequired
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Triggers are plain strings, and this class neither defines nor checks their format.
        /// </summary>
        public string[] triggers
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// The time limit and the two minute counts below are kept as strings, so no numeric
        /// parsing, unit or range rule is applied here. A value such as 10 must be supplied as the
        /// text "10".
        /// </summary>
        public string maxRunTime
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string idleMinutes
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string deadlineMinutes
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
