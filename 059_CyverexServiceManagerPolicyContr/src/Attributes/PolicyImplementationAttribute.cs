using System;

namespace Cyverex.ServiceManager.Policy.Contracts.Attributes
{
    /// <summary>
    /// Declares the id of a policy and the hooks it runs on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PolicyImplementationAttribute : Attribute
    {
        public PolicyImplementationAttribute(string policyId, params PolicyTrigger[] triggers)
        {
            this.PolicyId = new Guid(policyId);
            this.Triggers = triggers;
        }

        public Guid PolicyId { get; }

        public PolicyTrigger[] Triggers { get; }
    }
}
