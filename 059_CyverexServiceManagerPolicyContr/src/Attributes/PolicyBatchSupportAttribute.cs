using System;

namespace Cyverex.ServiceManager.Policy.Contracts.Attributes
{
    /// <summary>
    /// Declares whether a policy also runs for the nested requests of a batch.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PolicyBatchSupportAttribute : Attribute
    {
        public PolicyBatchSupportAttribute(bool supported)
        {
            this.Supported = supported;
        }

        public bool Supported { get; }
    }
}
