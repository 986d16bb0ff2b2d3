using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Lists logging settings under the System service setting category.
    /// </summary>
    [DefaultCategory("ServiceSettingType", "System")]
    public class loggingSettings : componentSettings
    {
        public loggingSettings() : base()
        {
            this.SetObjectType("cyverex.graph.loggingSettings");
        }
        /// <summary>
        /// Gets or sets the base folder for where the logs should be written.
        /// </summary>
        public string folderPath {
            get => GetMember<string>(nameof(folderPath));
            set => SetMember(value, nameof(folderPath));
        }
        /// <summary>
        /// Gets or sets the maximum log file size before it is rotated.
        /// </summary>
        public string maxFileSize {
            // Size is a string, so any unit in it is parsed elsewhere.
            get => GetMember<string>(nameof(maxFileSize));
            set => SetMember(value, nameof(maxFileSize));
        }
        /// <summary>
        /// Gets or sets the maximum number of log files before the oldest is deleted.
        /// </summary>
        public int maxFileCount {
            // When the count is reached the oldest file is deleted.
            get => GetMember<int>(nameof(maxFileCount));
            set => SetMember(value, nameof(maxFileCount));
        }
        /// <summary>
        /// Gets or sets the log message format.
        /// </summary>
        public string logPattern {
            get => GetMember<string>(nameof(logPattern));
            set => SetMember(value, nameof(logPattern));
        }
        /// <summary>
        /// Gets or sets the minimum log level that should be logged deemed important enough to deliver via supportAddresses email.
        /// </summary>
        public logLevel level {
            get => GetMember<logLevel>(nameof(level));
            set => SetMember(value, nameof(level));
        }
        /// <summary>
        /// Levels set per component by name.
        /// </summary>
        public componentLogging[] componentLogging {
            get => GetMember<componentLogging[]>(nameof(componentLogging));
            set => SetMember(value, nameof(componentLogging));
        }
        /// <summary>
        /// Gets or sets an array of email addresses where a notification should be sent to when the component encounters issues that may require support.
        /// </summary>
        public string[] supportAddresses {
            get => GetMember<string[]>(nameof(supportAddresses));
            set => SetMember(value, nameof(supportAddresses));
        }
        /// <summary>
        /// Gets or sets whether logs are kept after they have been gathered. If true, the logs are kept. Otherwise, the logs are deleted after they have been copied to the remote storage.
        /// </summary>
        public bool keepCollectedLogs {
            // False deletes logs once they have been copied to remote storage.
            get => GetMember<bool>(nameof(keepCollectedLogs));
            set => SetMember(value, nameof(keepCollectedLogs));
        }
        /// <summary>
        /// Error log rotation and enabling are set apart from the main log settings.
        /// </summary>
        public string errorsLogMaxFileSize {
            get => GetMember<string>(nameof(errorsLogMaxFileSize));
            set => SetMember(value, nameof(errorsLogMaxFileSize));
        }
        public int errorsLogsMaxFileCount {
            get => GetMember<int>(nameof(errorsLogsMaxFileCount));
            set => SetMember(value, nameof(errorsLogsMaxFileCount));
        }
        public bool errorsLogsEnabled {
            get => GetMember<bool>(nameof(errorsLogsEnabled));
            set => SetMember(value, nameof(errorsLogsEnabled));
        }
        /// <summary>
        /// Gets or sets the maximum size of a log file. Written log entries that go over this size will be truncated to fit.
        /// </summary>
        public string maxAttachmentFileSize {
            get => GetMember<string>(nameof(maxAttachmentFileSize));
            set => SetMember(value, nameof(maxAttachmentFileSize));
        }
        /// <summary>
        /// Gets or sets the total size of the log directory.
        /// </summary>
        [Computed]
        public string totalSize
        {
            get => GetMember<string>(nameof(totalSize));
            set => SetMember(value, nameof(totalSize));
        }
    }
}
