/*
 * A forest domain whose name and root flag are fixed at construction; its controller list can be
 * replaced later.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class Domain
    {
        public Domain(string name, bool isRoot)
        {
            Name = name;
            IsRoot = isRoot;
        }

        #region " Properties "

        public string Name { get; }

        public bool IsRoot { get; }

        public IEnumerable<DomainController> Controllers { get; set; }

        #endregion
    }
}
