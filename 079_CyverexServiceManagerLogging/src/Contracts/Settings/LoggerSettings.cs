namespace Cyverex.ServiceManager.Logging.Contracts.Settings
{
	/// <summary>
	/// File logging settings; size and level values are text in log4net form.
	/// </summary>
	public class LoggerSettings
	{
		/// <summary>
		/// Whether log output also goes to the console.
		/// </summary>
		public bool ConsoleLog { get; set; }

		/// <summary>
		/// Specify the directory where logs are stored. Default is "logs".
		/// </summary>
		public string Path { get; set; } = "logs";

		/// <summary>
		/// Specify the log file name. Default is <see cref="DefaultFileName"/>.
		/// </summary>
		public string FileName { get; set; } = DefaultFileName;

		/// <summary>
		/// Specify the error log file name
		/// </summary>
		public string ErrorsFileName { get; set; } = DefaultErrorsFileName;

		/// <summary>
		/// Specify the ouptut format. Default is "%date{yyyy-MM-dd HH:mm:ss.fff},%level,%thread,%property{ctxname}: [%logger] %message%newline"
		/// </summary>
		public string Pattern { get; set; } = "%date{yyyy-MM-dd HH:mm:ss.fff},%level,%thread,%property{ctxname}: [%logger] %message%newline";

		/// <summary>
		/// Specify the maximum sequenced filename extension.
		/// </summary>
		public int MaxFileCount { get; set; } = 20;

		/// <summary>
		/// Specify the size limit before the log file is rotated. Default is 100MB.
		/// </summary>
		public string MaxFileSize { get; set; } = "100MB";

		/// <summary>
		/// The minimum level of messaging that should be logged.
		/// Either Trace, Debug, Info, Warn, Error, Fatal or Off.
		/// </summary>
		public string Level { get; set; } = "ALL";

		/// <summary>
		/// Specify the maximum size limit before the error log file is rotated. Default is 10MB.
		/// </summary>
		public string ErrorsMaxFileSize { get; set; } = "10MB";

		/// <summary>
		/// Specify the maximum sequenced filename extension for the error log files.
		/// </summary>
		public int ErrorsMaxFileCount { get; set; } = 2;

		/// <summary>
		/// Specify whether errors should be logged in a file apart from the normal log
		/// </summary>
		public bool ErrorsEnabled { get; set; } = true;

		/// <summary>
		/// Shared fixed names for the logger repository, the default log files and the directory
		/// for collected agent logs.
		/// </summary>
		public static readonly string Repository = "SM_Repository";

		public static readonly string DefaultName = "SM";
		public static readonly string DefaultFileName = "svcmgr";
		public static readonly string DefaultErrorsFileName = "svcmgrerr";

		public static readonly string CollectedAgentLogDirectory = "FRAgentLogs";
	}
}
