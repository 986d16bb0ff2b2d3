using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class as update disabled. It will not be possible
    /// to apply changes to the object and the API will not return PATCH operation. This
    /// is the API decoration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DisabledUpdateAttribute : CaFlagsAttribute
    {
    }
}
