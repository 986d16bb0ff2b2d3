namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// TopSupported
    /// </summary>
    public sealed class TopSupported : TagRestriction
    {     
        /// <summary>
        /// Constructs a new instance of <see cref="TopSupported"/>
        /// </summary>
        private TopSupported()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="TopSupported"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public TopSupported(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="TopSupported"/>.
        /// </summary>
        public static readonly TopSupported Default = new TopSupported();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.TopSupported;
    }
}
