using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as a forward link. Use the BackLink property to link to a reverse property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ForwardLinkAttribute : Attribute
    {
        /// <summary>
        /// Leaves BackLink null when the reverse property is not named.
        /// </summary>
        public ForwardLinkAttribute()
        {
        }

        public ForwardLinkAttribute(string backLink)
        {
            // Throws when backLink is null; an empty string is accepted.
            EnsureThat.EnsureArg.IsNotNull(backLink, nameof(backLink));
            BackLink = backLink;
        }

        public string BackLink { get; set; }
    }
}
