namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Specifies action code for directory’s attributes
    /// </summary>
    public enum AttrOperation
    {
        /// <summary>
        /// Replaces or adds a property
        /// <see cref="System.DirectoryServices.DirectoryEntry.Properties"/> value.
        /// </summary>
        Set=0,
        /// <summary>
        /// Removes a property <see cref="System.DirectoryServices.DirectoryEntry.Properties"/>
        /// </summary>
        Clear=1
    }
}
