/*
 * Describes a newer scheduled-task preference with a run-as account and logon type, action and
 * trigger lists, yes/no switches for start, power, network, idle and visibility behaviour, an
 * instance policy, an integer priority and three nullable TimeSpan values. The constructor sets
 * the object type, and every property is a thin pass-through to GetMember and SetMember. Unlike
 * gpoScheduledTasksPreference, time values are typed as TimeSpan and switches use
 * preferenceSwitchYesNo.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoScheduledTasksV2Preference : gpoPreference
    {
        public gpoScheduledTasksV2Preference()
        {
            this.SetObjectType("microsoft.ad.gpoScheduledTasksV2Preference");
        }

        public string runAs
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string logonType
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// actions and triggers are string arrays handed to the member store whole; nothing here
        /// splits or checks them.
        /// </summary>
        public string[] actions
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        public string[] triggers
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Each yes/no switch is nullable, so null stays separate from every enum value.
        /// </summary>
        public preferenceSwitchYesNo? allowStartOnDemand
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? disallowStartIfOnBatteries
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? stopIfGoingOnBatteries
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? allowHardTerminate
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? startWhenAvailable
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? runOnlyIfNetworkAvailable
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? wakeToRun
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? enabled
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? hidden
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? runOnlyIfIdle
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// multipleInstancesPolicy is free text; the class does not restrict it to a set of names.
        /// </summary>
        public string multipleInstancesPolicy
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// priority is a non-nullable int, so to callers an unset priority and zero look the same.
        /// </summary>
        public int priority
        {
            get => this.GetMember<int>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// The three TimeSpan values are nullable, which keeps "no value set" apart from
        /// TimeSpan.Zero.
        /// </summary>
        public TimeSpan? executionTimeLimit
        {
            get => this.GetMember<TimeSpan?>();
            set => this.SetMember(value);
        }

        public TimeSpan? duration
        {
            get => this.GetMember<TimeSpan?>();
            set => this.SetMember(value);
        }

        public TimeSpan? waitTimeout
        {
            get => this.GetMember<TimeSpan?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// stopOnIdleEnd and restartOnIdle follow the TimeSpan block but use the same yes/no switch
        /// type as the earlier switches.
        /// </summary>
        public preferenceSwitchYesNo? stopOnIdleEnd
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }

        public preferenceSwitchYesNo? restartOnIdle
        {
            get => this.GetMember<preferenceSwitchYesNo?>();
            set => this.SetMember(value);
        }
    }
}
