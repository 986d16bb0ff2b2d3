/*
 * Fully qualified names of OData Capabilities vocabulary terms, grouped into regions for service,
 * reading, aggregation, querying, modification and selection. Each one is a compile-time literal
 * made of Namespace, a dot and the term name.
 */
namespace Cyverex.Graph.Client.OData.Schema.Annotations
{
    public static class WellKnownAnnotationCapabilitiesTerms
    {
        /// <summary>
        /// The constants below are written out in full rather than built from Namespace, so
        /// changing this value leaves them as they are. Being public const, they are copied into
        /// calling assemblies at compile time, so changing a value needs those callers rebuilt.
        /// </summary>
        public const string Namespace = "Org.OData.Capabilities.V1";

        #region Service.Read

        /// <summary>
        /// Terms that describe the service as a whole, such as supported formats, encodings and
        /// batch or callback behaviour.
        /// </summary>
        public const string ConformanceLevel = "Org.OData.Capabilities.V1.ConformanceLevel";
        public const string SupportedFormats = "Org.OData.Capabilities.V1.SupportedFormats";
        public const string AcceptableEncodings = "Org.OData.Capabilities.V1.AcceptableEncodings";

        public const string AsynchronousRequestsSupported =
            "Org.OData.Capabilities.V1.AsynchronousRequestsSupported";

        public const string BatchContinueOnErrorSupported =
            "Org.OData.Capabilities.V1.BatchContinueOnErrorSupported";

        public const string IsolationSupported = "Org.OData.Capabilities.V1.IsolationSupported";
        public const string CrossJoinSupported = "Org.OData.Capabilities.V1.CrossJoinSupported";
        public const string CallbackSupported = "Org.OData.Capabilities.V1.CallbackSupported";

        #endregion

        #region Data.Read

        /// <summary>
        /// Terms about reading data; each one has a CapabilityType member of the same name.
        /// </summary>
        public const string ChangeTracking = "Org.OData.Capabilities.V1.ChangeTracking";
        public const string CountRestrictions = "Org.OData.Capabilities.V1.CountRestrictions";
        public const string NavigationRestrictions = "Org.OData.Capabilities.V1.NavigationRestrictions";
        public const string IndexableByKey = "Org.OData.Capabilities.V1.IndexableByKey";
        public const string TopSupported = "Org.OData.Capabilities.V1.TopSupported";
        public const string SkipSupported = "Org.OData.Capabilities.V1.SkipSupported";
        public const string BatchSupported = "Org.OData.Capabilities.V1.BatchSupported";

        #endregion

        #region Aggregation

        public const string FilterFunctions = "Org.OData.Capabilities.V1.FilterFunctions";

        #endregion

        #region Querying

        /// <summary>
        /// Querying terms; like the others, each name matches a CapabilityType member one to one.
        /// </summary>
        public const string FilterRestrictions = "Org.OData.Capabilities.V1.FilterRestrictions";
        public const string SortRestrictions = "Org.OData.Capabilities.V1.SortRestrictions";
        public const string ExpandRestrictions = "Org.OData.Capabilities.V1.ExpandRestrictions";
        public const string SearchRestrictions = "Org.OData.Capabilities.V1.SearchRestrictions";
        public const string KeyAsSegmentSupported = "Org.OData.Capabilities.V1.KeyAsSegmentSupported";

        #endregion

        #region Data.Modification

        /// <summary>
        /// Modification terms; a term added to any region needs its CapabilityType member added too
        /// for the names to keep matching.
        /// </summary>
        public const string InsertRestrictions = "Org.OData.Capabilities.V1.InsertRestrictions";
        public const string UpdateRestrictions = "Org.OData.Capabilities.V1.UpdateRestrictions";
        public const string DeleteRestrictions = "Org.OData.Capabilities.V1.DeleteRestrictions";

        public const string CollectionPropertyRestrictions =
            "Org.OData.Capabilities.V1.CollectionPropertyRestrictions";

        public const string AnnotationValuesInQuerySupported =
            "Org.OData.Capabilities.V1.AnnotationValuesInQuerySupported";

        public const string ModificationQueryOptions = "Org.OData.Capabilities.V1.ModificationQueryOptions";

        #endregion

        #region Selection

        /// <summary>
        /// The constant name is singular, but its value ends in SelectRestrictions, the same text
        /// as the CapabilityType member.
        /// </summary>
        public const string SelectRestriction = "Org.OData.Capabilities.V1.SelectRestrictions";

        #endregion
    }
}
