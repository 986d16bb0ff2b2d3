using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Policies
{
    /// <summary>
    /// Members are numbered by position; reordering changes the meaning of any stored mode.
    /// </summary>
    public enum ConflictResolutionMode
    {
        ContinueAndSuffixWithCounter,
        StopAndNotify,
        TryAlternativeStopAndNotify,
        TryAlternativeAndSuffixWithCounter
    }
}

namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// This scope indicates what is the scope when find objects in target system for WebPublished queries.
    /// User can publish a query either together with rule, so scope is provided by rule, or
    /// user can publish web query directly without rule - scope is provided by web query itsself
    /// </summary>
    [DataContract]
    [System.Serializable]
    public enum RuleWebPublishScope
    {
        /// <summary>
        /// Indicates that query is published with rule and rule's scope should be used when find object in target system
        /// </summary>
        [EnumMember]
        ScopeFromRule,
        /// <summary>
        /// Indicates that search query is executed directly and search scope of query should be used when find object in target system
        /// </summary>
        [EnumMember]
        ScopeFromWebQuery,
        [EnumMember]
        Everyone
    }
}
