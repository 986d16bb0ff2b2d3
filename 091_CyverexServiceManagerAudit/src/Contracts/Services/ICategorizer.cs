using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    /// <summary>
    /// Sets the categories of a change record from the category definitions.
    /// </summary>
    public interface ICategorizer
    {
        /// <summary>
        /// Sets the categories of the change record and returns their names.
        /// </summary>
        Task<IEnumerable<string>> SetCategoriesAsync(GraphObject changeRecord);

        /// <summary>
        /// Drops the cached category definitions, so the next call reads them again.
        /// </summary>
        Task ResetAsync();
    }
}
