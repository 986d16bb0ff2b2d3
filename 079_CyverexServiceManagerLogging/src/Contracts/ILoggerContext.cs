/*
 * Lets a caller give the current logging context a name.
 */
namespace Cyverex.ServiceManager.Logging.Contracts
{
	public interface ILoggerContext
	{
		void SetName(string name);
	}
}
