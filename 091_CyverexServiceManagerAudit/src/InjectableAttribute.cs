using System;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Names the service type, and optionally the name, under which a class is registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal sealed class InjectableAttribute : Attribute
    {
        public InjectableAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Names under which the event collectors are registered.
    /// </summary>
    internal static class CollectorNames
    {
        public const string UnifiedAuditLog = nameof(Contracts.auditLogType.unified);
    }
}
