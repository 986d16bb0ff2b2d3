using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Logging
{
	public static class Log4NetExtension
	{
		/// <summary>
		/// Configures the agent's log4net logger from the LoggerSettings section and registers it
		/// as the ILog every agent class takes.
		/// </summary>
		public static IServiceCollection AddLog4Net(this IServiceCollection services, IConfiguration configuration)
		{
			var section = configuration.GetSection(nameof(LoggerSettings));
			services.Configure<LoggerSettings>(section);
			var settings = section.Get<LoggerSettings>() ?? new LoggerSettings();

			if (!LoggerManager.RepositorySelector.ExistsRepository(LoggerSettings.Repository))
				LoggerManager.RepositorySelector.CreateRepository(LoggerSettings.Repository, typeof(Hierarchy));
			var log = LogManager.GetLogger(LoggerSettings.Repository, LoggerSettings.DefaultName);
			ConfigureLog4Net(log, settings);
			return services.AddSingleton<ILog>(log);
		}

		/// <summary>
		/// Replaces the logger's appenders with a rolling message file and, when enabled, an error
		/// file, both under the settings' path (relative paths resolve against the agent folder).
		/// </summary>
		public static void ConfigureLog4Net(ILog log, LoggerSettings settings)
		{
			var logger = (Logger)log.Logger;
			var path = Environment.ExpandEnvironmentVariables(settings.Path ?? string.Empty);
			if (!Path.IsPathRooted(path))
				path = Path.Combine(AppContext.BaseDirectory, path);
			Directory.CreateDirectory(path);

			var level = logger.Repository.LevelMap[settings.Level] ?? Level.All;
			logger.RemoveAllAppenders();

			var layout = new PatternLayout { ConversionPattern = settings.Pattern };
			layout.ActivateOptions();

			logger.AddAppender(CreateAppender(Path.Combine(path, settings.FileName) + ".log", layout,
				settings.MaxFileCount, settings.MaxFileSize, level));
			logger.Level = level;

			if (settings.ErrorsEnabled)
			{
				logger.AddAppender(CreateAppender(Path.Combine(path, settings.ErrorsFileName) + ".log", layout,
					settings.ErrorsMaxFileCount, settings.ErrorsMaxFileSize, Level.Error));
				// errors reach the error file even when the message level is set higher
				if (logger.Level > Level.Error)
					logger.Level = Level.Error;
			}

			if (settings.ConsoleLog)
			{
				var console = new ConsoleAppender { Layout = layout, Threshold = level };
				console.ActivateOptions();
				logger.AddAppender(console);
			}

			logger.Repository.Configured = true;
		}

		private static RollingFileAppender CreateAppender(string file, ILayout layout, int maxFileCount, string maxFileSize, Level threshold)
		{
			var appender = new RollingFileAppender
			{
				AppendToFile = true,
				File = file,
				Layout = layout,
				MaxSizeRollBackups = maxFileCount,
				MaximumFileSize = maxFileSize,
				RollingStyle = RollingFileAppender.RollingMode.Size,
				StaticLogFileName = true,
				ImmediateFlush = true,
				LockingModel = new FileAppender.MinimalLock(),
				PreserveLogFileNameExtension = true,
				CountDirection = 1,
				Threshold = threshold
			};
			appender.ActivateOptions();
			return appender;
		}
	}
}
