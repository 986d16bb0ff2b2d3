namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// One context-menu entry: its command id, text, help string, click callback and visibility.
    /// </summary>
    internal class MenuItemData
    {
        /// <summary>
        /// Unique MenuItem ID in Enum
        /// </summary>
        public MenuCommandsID Id { get; set; }

        /// <summary>
        /// Display Name
        /// </summary>
        public string MenuDisplayName { get; set; }

        /// <summary>
        /// Menu HelpString
        /// </summary>
        public string MenuHelpString { get; set; }

        /// <summary>
        /// Callback, that called when the menu is clicked
        /// </summary>
        public CommandClicked OnClick { get; set; }

        /// <summary>
        /// Show menu options in the context menu ?
        /// </summary>
        public bool Visible { get; set; }
    }
}
