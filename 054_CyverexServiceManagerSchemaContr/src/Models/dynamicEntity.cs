/*
 * Abstract entity base that adds jsonBlob, a settable string-keyed dictionary of untyped values.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public abstract class dynamicEntity : entity
    {
        public Dictionary<string, object> jsonBlob { get; set; }
    }
}
