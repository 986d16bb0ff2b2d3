using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as creation stamp value.
    /// This is should be used only for internal properties
    /// not for administration. The property should be decorated
    /// also as <see cref="SystemAttribute"/>.
    /// Examples: uSNCreated, whenCreated etc.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class CreationStampAttribute : CaFlagsAttribute
    {
    }
}
