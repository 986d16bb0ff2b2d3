using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as a backlink. Use the ForwardLink property to link to the reverse property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class BackLinkAttribute : Attribute
    {
        /// <summary>
        /// Leaves ForwardLink null when the reverse property is not named.
        /// </summary>
        public BackLinkAttribute()
        {
        }

        /// <summary>
        /// Throws when forwardLink is null; an empty string is accepted.
        /// </summary>
        public BackLinkAttribute(string forwardLink)
        {
            EnsureThat.EnsureArg.IsNotNull(forwardLink, nameof(forwardLink));
            ForwardLink = forwardLink;
        }

        public string ForwardLink { get; set; }
    }
}
