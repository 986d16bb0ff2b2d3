/*
 * Pairs a name with a logLevel, each kept in the object's member store under its property name;
 * loggingSettings holds an array of these in componentLogging.
 */
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    public class componentLogging : GraphObject
    {
        public string name {
            get => GetMember<string>(nameof(name));
            set => SetMember(value, nameof(name));
        }
        public logLevel level {
            get => GetMember<logLevel>(nameof(level));
            set => SetMember(value, nameof(level));
        }
    }
}
