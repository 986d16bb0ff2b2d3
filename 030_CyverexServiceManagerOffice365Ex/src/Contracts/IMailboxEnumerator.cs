/*
 * Declares an enumerator over Graph results that can also fetch one user's mailbox by user ID.
 */
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IMailboxEnumerator : IGraphEnumerator
    {
        Task<Contracts.Mailbox> GetMailboxAsync(string userId);
    }
}
