/*
 * Extends LinkChange with the EntitySetState it relates to and adds no behavior of its own.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models
{
    public class CorrelatedLinkChange : LinkChange
    {
        public EntitySetState SetState { get; set; }
    }
}
