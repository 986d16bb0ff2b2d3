/*
 * Minimal console sink: informational text, and warnings or errors optionally carrying an
 * exception.
 */
using System;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface IConsoleLog
{
	void Info(object message);

	void Warn(object message, Exception exception = null);

	void Error(object message, Exception exception = null);
}
