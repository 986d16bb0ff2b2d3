namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// SkipSupported
    /// </summary>
    public sealed class SkipSupported : TagRestriction
    {     
        /// <summary>
        /// Constructs a new instance of <see cref="SkipSupported"/>
        /// </summary>
        private SkipSupported()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="SkipSupported"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public SkipSupported(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="SkipSupported"/>.
        /// </summary>
        public static readonly SkipSupported Default = new SkipSupported();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.SkipSupported;
    }
}
