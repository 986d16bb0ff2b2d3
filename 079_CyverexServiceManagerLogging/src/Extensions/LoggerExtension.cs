/*
 * Extends a log4net ILog with level checks keyed on logLevel and with logging of the current call
 * stack. LogStack picks a logging method through GetLoggerAction, captures a StackTrace with file
 * information and formats it with FormatStack, then logs the message and the stack as one entry.
 * FormatStack writes each frame as "at Namespace.Type.Method[Generics](Type name, ...)" followed
 * by file and line when they are available. It can keep only frames whose declaring type's
 * namespace starts with "Cyverex".
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using log4net;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Cyverex.ServiceManager.Logging.Extensions;

public static class LoggerExtension
{
	public static void LogStack(this ILog logger, string message, int skipFrames, bool excludeExternalModules, logLevel logLevel = logLevel.error)
	{
		Action<string> loggerAction = logger.GetLoggerAction(logLevel);

		if (loggerAction is not null)
		{
			// The added 1 leaves out LogStack's own frame, so with skipFrames 0 the trace starts
			// at its caller.
			var formattedStack = FormatStack(new StackTrace(skipFrames + 1, true), excludeExternalModules);

			loggerAction($"{message}\r\n{formattedStack}");
		}
	}

	public static bool IsEnabled(this ILog logger, logLevel logLevel)
	{
		// all and debug both check IsDebugEnabled; error and every other value return true without
		// asking the logger.
		if (logLevel is logLevel.all or logLevel.debug)
			return logger.IsDebugEnabled;

		if (logLevel == logLevel.information)
			return logger.IsInfoEnabled;

		if (logLevel == logLevel.warning)
			return logger.IsWarnEnabled;

		return true;
	}

	internal static Action<string> GetLoggerAction(this ILog logger, logLevel logLevel)
	{
		if (logLevel is logLevel.all or logLevel.debug && logger.IsDebugEnabled)
			return logger.Debug;

		if (logLevel == logLevel.information && logger.IsInfoEnabled)
			return logger.Info;

		if (logLevel == logLevel.warning && logger.IsWarnEnabled)
			return logger.Warn;

		// Error is the fallback both for error-level requests and for debug, info or warning
		// requests whose level is disabled, so those still get logged at error.
		return logger.Error;
	}

	internal static string FormatStack(StackTrace stack, bool excludeExternalModules)
	{
		// Build the stack, use our own code instead of trace.
		int iStackFrames = stack.FrameCount;
		// Starts true and turns false once GetFileName throws; from then on no frame gets file and
		// line text.
		bool bDoneFirstFrame = true;
		string at = "at";
		string inFileLineNum = "in {0}:line {1}";
		bool firstFrame = true;
		StringBuilder stackBuilder = new StringBuilder(255);

		for (int iStackFrame = 0; iStackFrame < iStackFrames; iStackFrame++)
		{
			StackFrame sf = stack.GetFrame(iStackFrame);
			MethodBase mi = sf.GetMethod();

			// if there is a type build it up
			if (mi != (MethodBase)null)
			{

				if (excludeExternalModules)
				{
					// A frame whose type or namespace is null gives null here, the ?? makes it
					// true, and the frame is dropped as well.
					if (!mi?.DeclaringType?.Namespace?.StartsWith("Cyverex") ?? true)
					{
						continue;
					}
				}

				// Newlines go only between kept frames, so filtered frames leave no blank lines.
				if (firstFrame)
					firstFrame = false;
				else
					stackBuilder.Append(Environment.NewLine);
				stackBuilder.AppendFormat(CultureInfo.InvariantCulture, "   {0} ", at);

				Type t = mi.DeclaringType;
				if (t != (Type)null)
				{
					// Nested type names use '+', which is replaced so Outer+Inner prints as
					// Outer.Inner.
					stackBuilder.Append(t.FullName.Replace('+', '.'));
					stackBuilder.Append(".");
				}

				stackBuilder.Append(mi.Name);

				// if it is a method, check to see if it is generic and dump the types
				if (mi is MethodInfo && ((MethodInfo)mi).IsGenericMethod)
				{
					Type[] gens = ((MethodInfo)mi).GetGenericArguments();
					stackBuilder.Append("[");
					int jj = 0;
					bool fFirstTyParam = true;

					while (jj < gens.Length)
					{
						if (!fFirstTyParam)
							stackBuilder.Append(",");
						else
							fFirstTyParam = false;

						// Generic arguments use short names, e.g. Map[String,Int32].
						stackBuilder.Append(gens[jj].Name);
						jj++;
					}
					stackBuilder.Append("]");
				}
				// arguments printing
				stackBuilder.Append("(");
				ParameterInfo[] pi = mi.GetParameters();
				bool fFirstParam = true;
				for (int j = 0; j < pi.Length; j++)
				{
					if (!fFirstParam)
						stackBuilder.Append(", ");
					else
						fFirstParam = false;

					String typeName = "<UnknownType>";
					if (pi[j].ParameterType != (Type)null)
						typeName = pi[j].ParameterType.Name;
					stackBuilder.Append(typeName + " " + pi[j].Name);
				}
				stackBuilder.Append(")");

				// source location printing
				if (bDoneFirstFrame && sf.GetILOffset() != -1)
				{
					// we have source information
					String fileName = null;
					try
					{
						fileName = sf.GetFileName();
					}
					catch (System.Exception)
					{
						bDoneFirstFrame = false;
					}

					if (fileName != null)
					{
						stackBuilder.Append(' ');
						// Appends " in path:line N" using the invariant culture.
						stackBuilder.AppendFormat(CultureInfo.InvariantCulture, inFileLineNum, fileName, sf.GetFileLineNumber());
					}
				}
			}
		}
		// The closing newline is always added, even when every frame was filtered out.
		stackBuilder.Append(Environment.NewLine);
		return stackBuilder.ToString();
	}

}
