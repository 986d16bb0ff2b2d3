using System;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    /// <summary>
    /// Marks a policy class that a module exports. The policies are registered through
    /// AddPolicy; the mark carries no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PolicyExportAttribute : Attribute
    {
    }
}
