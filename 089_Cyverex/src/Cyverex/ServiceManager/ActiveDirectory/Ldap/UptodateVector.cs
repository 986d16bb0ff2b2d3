using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{

    /// <summary>
    /// Represents a set of domain controllers that have replicated their own state down to the server at 
    /// the time when the state of a <see cref="DirSyncCookie"/> was captured. 
    /// </summary>
    public class UptodateVector
    {
        public uint Version { get; set; }

        public uint Reserved1 { get; set; }

        /// <summary>
        /// Number of cursor structures that are contained in the variable-size <see cref="Cursors"/> 
        /// member of the up-to-date (UTD) vector payload.
        /// </summary>
        public uint NumCursors { get; set; }

        public uint Reserved2 { get; set; }

        /// <summary>
        /// DSA-to-<see cref="UptodateCursor"/> table.
        /// </summary>
        public UptodateCursor[] Cursors { get; set; }

        /// <summary>
        /// Throws if Cursors is null, which happens when the vector is built without setting them.
        /// </summary>
        public override string ToString()
        {
            return $"Cursors: [{string.Join("; ", Cursors.Select(item => item.ToString()))}]";
        }
    }
}
