/*
 * Logging configuration for an agent. It covers a Required folder path, size and count limits for
 * the main and error log files, and a log pattern. It also holds two levels: one of type logLevel
 * and one of type severity. The constructor tags the object through SetObjectType.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentLoggingSettings : GraphObject
    {
        public agentLoggingSettings()
        {
            this.SetObjectType("cyverex.graph.agentLoggingSettings");
        }

        [Required]
        public string folderPath
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Sizes are held as strings and counts as plain ints. Unlike the int? values in the other
        /// settings types, these counts have no null state.
        /// </summary>
        public string maxFileSize
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public int maxFileCount
        {
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }

        public string logPattern
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public logLevel level
        {
            get { return GetMember<logLevel>(); }
            set { SetMember(value); }
        }

        public severity serverLevel
        {
            get { return GetMember<severity>(); }
            set { SetMember(value); }
        }

        public string errorsLogMaxFileSize
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public int errorsLogsMaxFileCount
        {
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
    }
}
