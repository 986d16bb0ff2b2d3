/*
 * Same Translate signature as IPathTranslator, declared as a separate handler contract.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IPathTranslatorHandler
{
	IRequestPath Translate(IRequestPath path);
}
