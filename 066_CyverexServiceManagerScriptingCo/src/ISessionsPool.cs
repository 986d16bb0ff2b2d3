using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;

namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents powershell session pool. Tracks scripts within each session to manage correct sessions lifecycle.
    /// </summary>
    public interface ISessionsPool
    {
        /// <summary>
        /// Acquires a proper session for given scripts. If possible latest session with overlaping scripts is used.
        /// </summary>
        /// <returns>Acquired session within using block to return the session to pool after the usage is done. Also this session will not be used by others while holding an acquired session.</returns>
        Task<IAcquiredShellSession> AcquireSessionAsync(IEnumerable<script> scripts, ScriptContext? context = null);

        /// <summary>
        /// Represents acquired shell session.
        /// </summary>
        /// <remarks>
        /// The usage should be wrapped in a using directive.
        /// </remarks>
        public interface IAcquiredShellSession : IDisposable
        {
            /// <summary>
            /// Powershell session.
            /// </summary>
            IShellSession Session { get; }
        }
    }
}
