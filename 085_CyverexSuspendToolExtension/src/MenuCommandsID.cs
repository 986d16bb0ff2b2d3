namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Represent all available AD menu commands
    /// </summary>
    enum MenuCommandsID
    {
        /// <summary>
        /// Every value below MaxCommandId is a command. MaxCommandId marks the count, so new
        /// commands go before it.
        /// </summary>
        Suspend,
        UndoSuspend,
        ViewSuspensionReport,
        MaxCommandId
    }
}
