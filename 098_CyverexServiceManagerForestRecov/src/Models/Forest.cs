/*
 * A forest name together with its domains, each holding its own controllers.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class Forest
    {
        public string Name { get; set; }

        public IEnumerable<Domain> Domains { get; set; }
    }
}
