namespace Cyverex.ServiceManager.UIScheme.Schemes.Client
{
    /// <summary>
    /// Represents a class containing constant values for client control folders.
    /// </summary>
    public sealed class ClientControlFolders
    {
        /// <summary>
        /// Represents the configuration folder.
        /// </summary>
        public const string Configuration = "Configuration";

        /// <summary>
        /// Represents the ObjectPicker.
        /// </summary>
        public const string ObjectPicker = "ObjectPicker";
    }
}
