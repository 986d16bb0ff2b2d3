using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class that no history should be recorded related to it.
    /// This makes sense only for non-auxilliary classes, as they should be
    /// recorded via their base class. Opposed to <seealso cref="HistoryDisabledAttribute"/>
    /// this makes sense only for classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class DisableChangeHistoryAttribute : CaFlagsAttribute
    {
    }
}
