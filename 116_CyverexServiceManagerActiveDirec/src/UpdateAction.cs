namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Action performed to update gpo and sysvol objects.
    /// </summary>
    public enum UpdateAction
    {
        /// <summary>
        /// Item removed.
        /// </summary>
        removed,
        /// <summary>
        /// Item updated.
        /// </summary>
        updated,
        /// <summary>
        /// Item created.
        /// </summary>
        created,
        /// <summary>
        /// Item not restored.
        /// </summary>
        not_restored
    }
}
