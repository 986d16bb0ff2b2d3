using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates the property as always hidden by default.
    /// This means that the user should not see the path
    /// by default. The user should be able to overwrite
    /// the setting, however. Means one cannot remove the
    /// attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class HideColumnAttribute : CaFlagsAttribute
    {
    }
}
