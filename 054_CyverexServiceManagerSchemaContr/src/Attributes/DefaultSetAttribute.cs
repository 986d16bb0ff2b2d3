using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as included into default set of selected properties.
    /// This should be done for the properties which should be there normally, e.g.
    /// by default the user will see name, displayName, description (rather then all).
    /// Note that there are always Required and ReadWrite properties returned. The
    /// behaviour might be different depending on the query string (relations/rawData/etc.)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class DefaultSetAttribute : CaFlagsAttribute
    {
    }
}
