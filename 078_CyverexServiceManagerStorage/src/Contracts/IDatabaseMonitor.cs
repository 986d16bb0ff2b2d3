using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts {
    public interface IDatabaseMonitor {

        /// <summary>
        /// Get the list of active database sessions
        /// </summary>
        Task<IEnumerable<databaseSessionInfo>> GetSessionsAsync();

        /// <summary>
        /// Get a database session by id
        /// </summary>
        Task<databaseSessionInfo> GetSessionAsync(int id);

        /// <summary>
        /// Close a session
        /// </summary>
        Task CloseSessionAsync(short sessionId);

        /// <summary>
        /// Close all sleeping sessions
        /// </summary>
        Task CloseSleepingSessionsAsync();
    }
}
