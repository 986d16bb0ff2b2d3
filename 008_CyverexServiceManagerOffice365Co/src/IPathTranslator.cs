/*
 * Maps one IRequestPath to another through a single Translate method.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IPathTranslator
{
	IRequestPath Translate(IRequestPath path);
}
