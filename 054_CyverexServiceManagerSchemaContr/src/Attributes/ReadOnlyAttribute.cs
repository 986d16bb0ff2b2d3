using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as read-only.
    /// That is something that the user cannot modify,
    /// it can still be returned by the API though.
    /// Use this attribute to prevent update (i.e. the user can specify value during create)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ReadOnlyAttribute : CaFlagsAttribute
    {
    }
}
