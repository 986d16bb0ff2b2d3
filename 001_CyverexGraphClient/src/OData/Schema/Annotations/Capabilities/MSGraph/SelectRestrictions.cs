using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.MSGraph
{
    /// <summary>
    /// SelectRestriction
    /// </summary>
    public sealed class SelectRestrictions : CapabilityRestriction
    {     
        /// <summary>
        /// Constructs a new instance of <see cref="SelectRestrictions"/>
        /// </summary>
        private SelectRestrictions()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="SelectRestrictions"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public SelectRestrictions(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="SelectRestrictions"/>.
        /// </summary>
        public static readonly SelectRestrictions Default = new SelectRestrictions();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.SelectRestrictions;

        /// <summary>
        /// Indicates whether the entity supports select
        /// </summary>
        public bool? Selectable { get; private set; }

        /// <summary>
        /// Indicates if this instance is selectable
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                // A missing Selectable value means selectable. Only an explicit false turns this
                // off.
                return Selectable ?? true;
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

            // When the bool property comes back null, Selectable stays null and IsSelectable falls
            // back to true.
            Selectable = record.GetProperty<ODataAnnotationBoolValue>(nameof(Selectable))?.BoolValue;
        }
    }
}
