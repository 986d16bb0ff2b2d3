namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.CyverexGraph
{
    /// <summary>
    /// GetOnPostSetRestriction
    /// </summary>
    public sealed class GetOnPostSetRestriction : TagRestriction
    {
        /// <summary>
        /// Constructs a new instance of <see cref="GetOnPostSetRestriction"/>
        /// </summary>
        private GetOnPostSetRestriction()
        { }

        /// <summary>
        /// Constructs a new instance of <see cref="GetOnPostSetRestriction"/>
        /// </summary>
        /// <param name="value">The value to copy</param>
        public GetOnPostSetRestriction(ODataAnnotationValue value)
            : base(value)
        { }

        /// <summary>
        /// Gets a default instance of <see cref="GetOnPostSetRestriction"/>.
        /// </summary>
        public static readonly GetOnPostSetRestriction Default = new GetOnPostSetRestriction();

        /// <summary>
        /// The capability type
        /// </summary>
        public override CapabilityType Type => CapabilityType.GetOnPostSetSupported;
    }
}
