using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class as creation disabled. The user should not be able to create
    /// objects of the class. This is the API definition.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DisableCreationAttribute : CaFlagsAttribute
    {
    }
}
