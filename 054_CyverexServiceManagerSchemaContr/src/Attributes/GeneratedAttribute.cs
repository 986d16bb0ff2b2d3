using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as generated.
    /// If property is decorated with this
    /// attribute it means that the UI should not render any editor for it
    /// and the user should never be able to specify the value.
    /// This is the same as Identity. The ID properties like directoryObjectId
    /// are decorated this way. Also this is used for similar to ID properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class GeneratedAttribute : Attribute
    {
        /// <summary>
        /// Unlike the flag attributes this has no Value; the GeneratedOption default applies when
        /// Option is not set.
        /// </summary>
        public GeneratedOption Option { get; set; }
    }
}
