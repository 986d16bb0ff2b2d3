/*
 * Declares loading of typed content and GraphObject entities from named files, either one file or
 * every file under a path that matches a pattern.
 */
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    public interface ITemplateLoader
    {
        /// <summary>
        /// For the single-file loads, failIfMissing and includeNulls both default to false.
        /// </summary>
        T Load<T>(string fileName, bool failIfMissing = false, bool includeNulls = false);
        Task<T> LoadAsync<T>(string fileName, bool failIfMissing = false, bool includeNulls = false);
        Task<TemplateContent<T>> LoadContentAsync<T>(string fileName, bool failIfMissing = false, bool includeNulls = false) where T : GraphObject;
        Task LoadEntitiesAsync<T>(string filePath) where T : GraphObject;
        Task LoadEntitiesAsync(string filePath);
        Task LoadAllAsync(string path, string pattern);
    }
}
