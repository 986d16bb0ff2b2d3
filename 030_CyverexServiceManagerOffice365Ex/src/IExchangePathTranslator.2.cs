/*
 * Declares how request paths are translated and rendered as strings, and how a delete-reference
 * path is built from two request paths.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    public interface IExchangePathTranslator
    {
        #region Methods

        IRequestPath Translate(IRequestPath path);

        string ToString(IRequestPath path);

        string BuildDeleteRefPath(IRequestPath left, IRequestPath right);

        #endregion
    }
}
