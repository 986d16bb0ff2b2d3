/*
 * Contract for reading stored last states of objects. Lookups go by last-state id, original id,
 * original path or filter. Several lookups come in Read and TryRead forms. Batch methods match
 * live items to stored states or search many ids at once.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    public interface ILastStateReader
    {
        Task<GraphObject> ReadAsync(string objectType, string lastStateId);
        
        /// <summary>
        /// Takes an explicit property list; the plain ReadAsync form takes none.
        /// </summary>
        Task<GraphObject> TryReadAsync(string objectType, string lastStateId, IEnumerable<string> props);
        
        /// <summary>
        /// props defaults to null, here and in the other lookups that take it.
        /// </summary>
        Task<GraphObject> ReadByOriginalIdAsync(string objectType, string originalId, IEnumerable<string> props = null);

        Task<GraphObject> TryReadByOriginalIdAsync(string objectType, string originalId, IEnumerable<string> props = null);
        
        Task<GraphObject> ReadByOriginalPathAsync(string originalPath);

        /// <summary>
        /// props is a params array, so callers may list property names inline or pass none.
        /// </summary>
        Task<GraphObject> TryReadByOriginalPathAsync(string originalPath, params string[] props);

        Task<GraphObject> FindFirstAsync(string objectType, string filter);
        
        Task<IEnumerable<GraphObject>> FindAsync(string objectType, string filter, IEnumerable<string> props = null);
        
        /// <summary>
        /// Each result is an EntityPair holding a live item beside its stored state.
        /// </summary>
        Task<IEnumerable<EntityPair>> MatchAsync(IEnumerable<GraphObject> liveItems, IEnumerable<string> props = null);

        /// <summary>
        /// Returns a dictionary keyed by string for a batch of original ids under one base type.
        /// </summary>
        Task<IDictionary<string, GraphObject>> SearchByOriginalIdsAsync(string baseObjectType, IEnumerable<string> originalIds, IEnumerable<string> props = null);
        
        Task<IDictionary<string, GraphObject>> SearchAsync(string baseObjectType, IEnumerable<string> lastStateIds, IEnumerable<string> props = null);
    }
}
