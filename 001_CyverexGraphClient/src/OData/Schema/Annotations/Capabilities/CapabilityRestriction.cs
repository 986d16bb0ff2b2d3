using System;
using System.Collections.Generic;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// Base of the capability restrictions read from the Org.OData.Capabilities annotations of a schema element.
    /// </summary>
    public abstract class CapabilityRestriction
    {
        /// <summary>
        /// Record properties the derived class does not read, by name.
        /// </summary>
        protected readonly Dictionary<string, ODataAnnotationValue> _unknownValues =
            new Dictionary<string, ODataAnnotationValue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The default restriction, used when the element has no annotation for the capability.
        /// </summary>
        protected CapabilityRestriction()
        {
        }

        protected CapabilityRestriction(ODataAnnotationValue value)
        {
            ExceptionHelper.CheckArgumentNotNull(value, nameof(value));
            Initialize(value);
        }

        /// <summary>
        /// The capability type
        /// </summary>
        public abstract CapabilityType Type { get; }

        public IReadOnlyDictionary<string, ODataAnnotationValue> UnknownValues => _unknownValues;

        protected abstract void Initialize(ODataAnnotationValue annotation);
    }

    /// <summary>
    /// A restriction in a record annotation's collection of navigation properties.
    /// </summary>
    public sealed class RestrictedProperty
    {
        public string Name { get; internal set; }

        public NavigationType? Navigability { get; internal set; }
    }

    /// <summary>
    /// The restrictions of one schema element, one per capability type; a later one replaces an earlier one.
    /// </summary>
    public sealed class CapabilityRestrictionCollection : IEnumerable<CapabilityRestriction>
    {
        private readonly Dictionary<CapabilityType, CapabilityRestriction> _restrictions = new Dictionary<CapabilityType, CapabilityRestriction>();

        public int Count => _restrictions.Count;

        internal void Set(CapabilityRestriction restriction) => _restrictions[restriction.Type] = restriction;

        /// <summary>
        /// The element's restriction of this kind, or the given default when it has none.
        /// </summary>
        public T Get<T>(CapabilityType type, T defaultRestriction) where T : CapabilityRestriction =>
            _restrictions.TryGetValue(type, out var restriction) && restriction is T typed ? typed : defaultRestriction;

        public IEnumerator<CapabilityRestriction> GetEnumerator() => _restrictions.Values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
