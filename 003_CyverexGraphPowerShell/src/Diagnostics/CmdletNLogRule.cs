/*
 * Keeps one NLog file target and one logging rule for a logger-name pattern in the global NLog
 * configuration. The constructor registers both with logging off. Reconfigure changes the minimum
 * level and output folder, and skips the work when nothing changed and both are still registered.
 * Each real reconfiguration flushes pending entries and points the target at a new file named with
 * the current timestamp and process id.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Cyverex.Graph.PowerShell.Diagnostics
{
	internal sealed class CmdletNLogRule
	{
		private readonly FileTarget _target;
		private readonly LoggingRule _rule;

		internal CmdletNLogRule(string targetName, string loggerNamePattern)
		{
			ExceptionHelper.CheckArgumentNotNull(targetName, "targetName");
			ExceptionHelper.CheckArgumentNotNull(loggerNamePattern, "loggerNamePattern");

			_target = new FileTarget
			{
				Layout = "${longdate} ${threadId} ${uppercase:${level}} ${message} ${exception:format=tostring}",
				Name = targetName,
				FileName = GetFileName(null)
			};

			// The rule starts at Off, so nothing is written until Reconfigure sets a level.
			_rule = new LoggingRule(loggerNamePattern, NLog.LogLevel.Off, _target);

			Configure(NLog.LogLevel.Off, null);
		}

		internal void Reconfigure(Common.Diagnostics.LogLevel logLevel, string directory)
		{
			if (!ReconfigureRequired(logLevel, directory))
			{
				return;
			}

			// Flushing first lets entries already queued reach the old file before the file name
			// changes.
			LogManager.Flush();

			LogLevel = logLevel;
			Directory = directory;
			Configure(MapLogLevel(logLevel), directory);
		}

		/// <summary>
		/// Until a Reconfigure call passes the check, LogLevel holds the enum's default value and
		/// Directory is null.
		/// </summary>
		internal Common.Diagnostics.LogLevel LogLevel { get; private set; }

		internal string Directory { get; private set; }

		private NLog.LogLevel MapLogLevel(Common.Diagnostics.LogLevel logLevel)
		{
			// Debug maps to NLog Trace, so at Debug every level from Trace to Fatal is written.
			// Any value not listed throws NotSupportedException.
			return logLevel switch
			{
				Common.Diagnostics.LogLevel.None => NLog.LogLevel.Off,
				Common.Diagnostics.LogLevel.Error => NLog.LogLevel.Error,
				Common.Diagnostics.LogLevel.Warn => NLog.LogLevel.Warn,
				Common.Diagnostics.LogLevel.Debug => NLog.LogLevel.Trace,
				_ => throw new NotSupportedException(),
			};
		}

		private string GetFileName(string directory)
		{
			// A null directory puts the file under Daltator\cGraph in the local application data
			// folder.
			return directory != null
				? Path.Combine(directory, $"DaltatorGraph_{DateTime.Now:yyyyMMddHHmmss}_{Process.GetCurrentProcess().Id}.log")
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					$@"Daltator\cGraph\DaltatorGraph_{DateTime.Now:yyyyMMddHHmmss}_{Process.GetCurrentProcess().Id}.log");
		}

		private void Configure(NLog.LogLevel logLevel, string directory)
		{
			_rule.SetLoggingLevels(logLevel, NLog.LogLevel.Fatal);
			_target.FileName = GetFileName(directory);

			var configuration = LogManager.Configuration ?? new LoggingConfiguration();
			if (configuration != null)
			{
				configuration.AddTarget(_target.Name, _target);
				// The rule is added only if no rule with the same pattern, ignoring case, is
				// registered, which stops repeated Configure calls from adding duplicates.
				if (configuration.LoggingRules.FirstOrDefault(o => string.Equals(o.LoggerNamePattern, _rule.LoggerNamePattern, StringComparison.OrdinalIgnoreCase)) == null)
				{
					configuration.LoggingRules.Add(_rule);
				}

				LogManager.Configuration = configuration;
			}

			// Makes loggers created earlier pick up the new levels and target.
			LogManager.ReconfigExistingLoggers();
		}

		private bool ReconfigureRequired(Common.Diagnostics.LogLevel logLevel, string directory)
		{
			if (LogLevel != logLevel || !string.Equals(Directory, directory, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			var configuration = LogManager.Configuration;
			if (configuration == null || configuration.AllTargets.FirstOrDefault(o => string.Equals(_target.Name, o.Name, StringComparison.OrdinalIgnoreCase)) == null)
			{
				return true;
			}

			if (configuration.LoggingRules.FirstOrDefault(o => string.Equals(o.LoggerNamePattern, _rule.LoggerNamePattern, StringComparison.OrdinalIgnoreCase)) == null)
			{
				return true;
			}

			return false;
		}
	}
}
