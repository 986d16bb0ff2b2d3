/*
 * Sealed data pair that holds an object path and the GraphObject properties for it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models
{
    public sealed class HybridUpdate
    {
        public string ObjectPath { get; set; }
        public GraphObject Props { get; set; }
    }
}
