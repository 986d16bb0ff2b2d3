using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// NavigationRestrictions
    /// </summary>
    public sealed class NavigationRestrictions : CapabilityRestriction
    {     
        /// <summary>
        /// Constructs a new instance of <see cref="NavigationRestrictions"/>
        /// </summary>
        private NavigationRestrictions()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="NavigationRestrictions"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public NavigationRestrictions(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="NavigationRestrictions"/>.
        /// </summary>
        public static readonly NavigationRestrictions Default = new NavigationRestrictions();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.NavigationRestrictions;

        /// <summary>
        /// Indicates that the target entity set or singleton supports navigation.
        /// </summary>
        public NavigationType? Navigability { get; private set; }

        /// <summary>
        /// The restriction properties
        /// </summary>
        public List<RestrictedProperty> RestrictedProperties { get; private set; }

        /// <summary>
        /// Indicates if this instance is navigable
        /// </summary>
        public bool IsNavigable 
        {
            get
            {
                // Only an explicit None makes this false. A missing Navigability (null) counts as
                // navigable.
                return Navigability != NavigationType.None;
            }
        }

        /// <summary>
        /// Initializes this instance
        /// </summary>
        /// <param name="annotation"></param>
        protected override void Initialize(ODataAnnotationValue annotation)
        {
            // Only a record annotation is accepted; any other annotation kind fails the argument
            // check before the cast below.
            ExceptionHelper.CheckArgumentIsTrue(annotation.Type == ODataAnnotationValueType.Record, nameof(annotation));
            ODataAnnotationRecordValue record = (ODataAnnotationRecordValue)annotation;

            // read Navigability
            Navigability = record.GetEnum<NavigationType>(nameof(Navigability));

            // read RestrictedProperties
            List<RestrictedProperty> properties = new List<RestrictedProperty>();
            // If RestrictedProperties is absent, null or not a collection, the list stays empty.
            // RestrictedProperties is therefore never null after Initialize.
            if(record.Properties.TryGetValue(nameof(RestrictedProperties), out ODataAnnotationRecordValueProperty propertyValue) && propertyValue != null)
            {
                // <Collection>
                if(propertyValue.Value.Type == ODataAnnotationValueType.Collection)
                {
                    // Entries that are not records are skipped without error, so the list can be
                    // shorter than the collection.
                    foreach (var rvalue in ((ODataAnnotationCollectionValue)propertyValue.Value).Values.OfType<ODataAnnotationRecordValue>())
                    {
                        // Each entry keeps its own Navigability, read from the NavigationProperty
                        // path, separately from the set-level value.
                        properties.Add(new RestrictedProperty()
                        {
                            Navigability = rvalue.GetEnum<NavigationType>(nameof(RestrictedProperty.Navigability)),
                            Name = rvalue.GetPropertyPath("NavigationProperty")
                        });
                    }
                }
            }
            // This is assigned even when empty, so callers can enumerate without a null check.
            RestrictedProperties = properties;

            // read additional annotations
            foreach (var prop in record.Properties)
            {
                // Every property other than the two read above is kept in _unknownValues. Keys are
                // matched case-insensitively, so "navigability" is treated as known.
                if (!string.Equals(nameof(Navigability), prop.Key, StringComparison.OrdinalIgnoreCase) && !string.Equals(nameof(RestrictedProperties), prop.Key, StringComparison.OrdinalIgnoreCase))
                    _unknownValues.Add(prop.Key, prop.Value.Value);
            }
        }
    }
}
