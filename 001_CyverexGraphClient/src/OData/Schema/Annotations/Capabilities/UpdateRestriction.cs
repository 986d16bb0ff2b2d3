using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// UpdateRestriction
    /// </summary>
    public sealed class UpdateRestriction : CapabilityRestriction
    {
        /// <summary>
        /// Constructs a new instance of <see cref="UpdateRestriction"/>
        /// </summary>
        private UpdateRestriction()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="UpdateRestriction"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public UpdateRestriction(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="UpdateRestriction"/>.
        /// </summary>
        public static readonly UpdateRestriction Default = new UpdateRestriction();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.UpdateRestrictions;

        /// <summary>
        /// Indicates whether the entity supports updatable
        /// </summary>
        public bool? Updatable { get; private set; }

        /// <summary>
        /// Indicates if this instance is supported
        /// </summary>
        public bool IsSupported
        {
            get
            {
                // A missing Updatable value means updatable. Only an explicit false turns this
                // off.
                return Updatable ?? true;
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

            // When the bool property comes back null, Updatable stays null and IsSupported falls
            // back to true.
            Updatable = record.GetProperty<ODataAnnotationBoolValue>(nameof(Updatable))?.BoolValue;
        }
    }
}
