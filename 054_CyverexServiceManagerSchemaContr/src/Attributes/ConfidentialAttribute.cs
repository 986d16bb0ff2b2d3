using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as confidential value.
    /// That's mean we don't want store it in history by default
    /// and maybe that we should handle it somehow, e.g. mask etc.
    /// This is a WEAK security!
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ConfidentialAttribute : CaFlagsAttribute
    {
    }
}
