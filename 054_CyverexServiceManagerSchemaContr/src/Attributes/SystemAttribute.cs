using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as never returned by the API.
    /// This is should be used only for internal properties
    /// not for administration.
    /// Examples: uSNCreated, whenCreated etc.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class SystemAttribute : CaFlagsAttribute
    {
    }
}
