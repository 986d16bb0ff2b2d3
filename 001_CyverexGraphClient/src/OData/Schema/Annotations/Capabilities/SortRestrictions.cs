using Cyverex.Graph.Common;
using System.Collections.Generic;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// SortRestrictions
    /// </summary>
    public sealed class SortRestrictions : CapabilityRestriction
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SortRestrictions"/>
        /// </summary>
        private SortRestrictions()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="SortRestrictions"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public SortRestrictions(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="SortRestrictions"/>.
        /// </summary>
        public static readonly SortRestrictions Default = new SortRestrictions();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.SortRestrictions;

        /// <summary>
        /// Indicates whether the entity supports sortable
        /// </summary>
        public bool? Sortable { get; private set; }

        /// <summary>
        /// Indicates whether the entity supports ascending only
        /// </summary>
        public List<string> AscendingOnlyProperties { get; private set; }

        /// <summary>
        /// Indicates whether the entity supports descending only
        /// </summary>
        public List<string> DescendingOnlyProperties { get; private set; }

        /// <summary>
        /// Indicates whether the entity supports non sortable properties
        /// </summary>
        public List<string> NonSortableProperties { get; private set; }

        /// <summary>
        /// Indicates if this instance is sortable
        /// </summary>
        public bool IsSortable
        {
            get
            {
                // A missing Sortable value means sortable. Only an explicit false turns this off.
                return Sortable ?? true;
            }
        }

        /// <summary>
        /// Initializes this instance
        /// </summary>
        /// <param name="annotation"></param>
        protected override void Initialize(ODataAnnotationValue annotation)
        {
            // Only a record annotation is accepted; any other kind fails the argument check before
            // the cast.
            ExceptionHelper.CheckArgumentIsTrue(annotation.Type == ODataAnnotationValueType.Record, nameof(annotation));
            ODataAnnotationRecordValue record = (ODataAnnotationRecordValue)annotation;

            // When the bool property comes back null, Sortable stays null and IsSortable falls
            // back to true.
            Sortable = record.GetProperty<ODataAnnotationBoolValue>(nameof(Sortable))?.BoolValue;
            // The three property-path lists are read independently. A property may appear in more
            // than one of them, because nothing here checks for overlap.
            AscendingOnlyProperties = record.GetCollectionPropertyPath(nameof(AscendingOnlyProperties));
            DescendingOnlyProperties = record.GetCollectionPropertyPath(nameof(DescendingOnlyProperties));
            NonSortableProperties = record.GetCollectionPropertyPath(nameof(NonSortableProperties));
        }
    }
}
