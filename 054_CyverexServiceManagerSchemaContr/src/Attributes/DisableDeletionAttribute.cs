using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class as deletion disabled. The user should not be able to delete
    /// objects of the class. This is the API definition.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DisableDeletionAttribute : CaFlagsAttribute
    {
    }
}
