/*
 * A RestoreTarget that also carries the path where the object is to be created. The schema, last
 * state and onPremSource object go unchanged to the base constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Backup.Models
{
    public class CreationTarget : RestoreTarget
    {
        public CreationTarget(ISchema schema,
                              string targetPath,
                              GraphObject lastState,
                              GraphObject onPremSource)
                                : base(schema, lastState, onPremSource)
        {
            // The path is fixed at construction and has no setter.
            this.Path = targetPath;
        }

        public string Path { get; }
    }
}
