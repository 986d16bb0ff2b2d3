using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    /// <summary>
    /// Props record object properties properties to properties.
    /// </summary>
    public class CheckpointProps
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CheckpointProps()
        {
            // Start with empty sequences so callers can enumerate without null checks.
            Structured = Enumerable.Empty<string>();
            Links = Enumerable.Empty<string>();
        }

        /// <summary>
        /// Names of structured properties recorded at the checkpoint; never null unless a caller
        /// assigns null.
        /// </summary>
        public IEnumerable<string> Structured { get; set; }

        /// <summary>
        /// Names of link properties recorded at the checkpoint; never null unless a caller assigns
        /// null.
        /// </summary>
        public IEnumerable<string> Links { get; set; }
    }
}
