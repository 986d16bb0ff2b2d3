/*
 * Declares a named, configurable matcher that says whether it can handle a record, matches a
 * record to an event search result, optionally forced, and recognizes system events.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface ILogMatcher
    {
        string Name { get; }
        
        MatcherSettings Settings {get;}

        Task<EventSearchResult> MatchAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced = false);
        Task<bool> CanHandleAsync(GraphObject record);
        bool IsSystemEvent(EventSearchResult searchResult);
    }
}
