using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as identity value.
    /// This is primary key. Usually it's combined with
    /// <see cref="GeneratedAttribute"/> and <see cref="CreationStampAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class KeyAttribute : CaFlagsAttribute
    {
    }
}
