/*
 * Lists OData capability annotation kinds. Each member except GetOnPostSetSupported has a term
 * string of the same name in WellKnownAnnotationCapabilitiesTerms, where SelectRestrictions
 * appears as the constant SelectRestriction.
 */
namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    public enum CapabilityType
    {
        ConformanceLevel,
        SupportedFormats,
        AcceptableEncodings,
        AsynchronousRequestsSupported,
        BatchContinueOnErrorSupported,
        IsolationSupported,
        CrossJoinSupported,
        CallbackSupported,
        ChangeTracking,
        CountRestrictions,
        NavigationRestrictions,
        IndexableByKey,
        TopSupported,
        SkipSupported,
        BatchSupported,
        FilterFunctions,
        FilterRestrictions,
        SortRestrictions,
        ExpandRestrictions,
        SearchRestrictions,
        KeyAsSegmentSupported,
        InsertRestrictions,
        UpdateRestrictions,
        DeleteRestrictions,
        CollectionPropertyRestrictions,
        AnnotationValuesInQuerySupported,
        ModificationQueryOptions,
        SelectRestrictions,

        /// <summary>
        /// Values run in declaration order from zero, so this one is 28, and inserting a member
        /// above it renumbers everything after it.
        /// </summary>
        GetOnPostSetSupported
    }
}
