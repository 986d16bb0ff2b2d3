/*
 * Holds logging options and their defaults. Console output is off and logs go under a "logs"
 * folder. The main file rolls over at five files of 50MB, and an enabled errors file at two files
 * of 10MB, with the level set to ALL. The static fields give fixed repository and default names.
 */
namespace Cyverex.Agent.ForestRecovery
{
	public class LoggerSettings
	{
		public static readonly string Repository = "SM_Repository";
		public static readonly string DefaultName = "SM";
		public static readonly string DefaultFileName = "agent";
		public static readonly string DefaultErrorsFileName = "agenterr";
		
		public bool ConsoleLog { get; set; } = false;
		public string Path { get; set; } = "logs";
		public string AltPath { get; set; } = string.Empty;
		public string FileName { get; set; } = DefaultFileName;
		public string ErrorsFileName { get; set; } = DefaultErrorsFileName;
		public string Pattern { get; set; } = "%date{yyyy-MM-dd HH:mm:ss.fff},%level,%thread,%property{ctxname}: [%logger] %message%newline";
		
		public int MaxFileCount { get; set; } = 5;
		public string MaxFileSize { get; set; } = "50MB";

		public string Level { get; set; } = "ALL";

		
		public string ErrorsMaxFileSize { get; set; } = "10MB";
		public int ErrorsMaxFileCount{ get; set; } = 2;
		public bool ErrorsEnabled { get; set; } = true;
	}
}
