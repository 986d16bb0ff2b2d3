using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property that no history should be recorded related to it.
    /// This should be used for confidential properties, properties that are not
    /// changed automatically etc. It should not be used directly by the developer
    /// as more reliable defaults are in place.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class HistoryDisabledAttribute : CaFlagsAttribute
    {
    }
}
