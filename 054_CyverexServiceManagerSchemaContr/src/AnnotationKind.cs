namespace Cyverex.ServiceManager.Schema.Contracts
{
    /// <summary>
    /// Kinds of annotation targets
    /// </summary>
    public enum AnnotationKind
    {
        /// <summary>
        /// Target kinds used when extending annotation types for a term.
        /// </summary>
        Type,
        Property,
        NavigationProperty,
        Operation,
        EnumMember,
    }
}
