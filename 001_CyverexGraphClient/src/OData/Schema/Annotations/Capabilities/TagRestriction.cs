using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// A Tag annotation
    /// </summary>
    public abstract class TagRestriction : CapabilityRestriction
    {     
        /// <summary>
        /// Constructs a new instance of <see cref="TagRestriction"/>
        /// </summary>
        protected TagRestriction()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="TagRestriction"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        protected TagRestriction(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Indicates whether the capability is supported
        /// </summary>
        public bool? Supported { get; private set; }

        /// <summary>
        /// Indicates if this instance is supported
        /// </summary>
        public bool IsSupported
        {
            get
            {
                // A missing value means supported. Only an explicit false turns this off.
                return Supported ?? true;
            }
        }

        /// <summary>
        /// Initializes this instance
        /// </summary>
        /// <param name="annotation"></param>
        protected sealed override void Initialize(ODataAnnotationValue annotation)
        {
            // A tag annotation must be a Boolean value. A record or collection fails the argument
            // check.
            ExceptionHelper.CheckArgumentIsTrue(annotation.Type == ODataAnnotationValueType.Boolean, nameof(annotation));
            // The "as" cast yields null rather than throwing, which leaves Supported null and
            // IsSupported true.
            Supported = (annotation as ODataAnnotationBoolValue)?.BoolValue;
        }
    }
}
