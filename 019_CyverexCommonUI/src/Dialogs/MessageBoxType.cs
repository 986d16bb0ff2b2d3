namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// The kind of a flat message box: its icon and buttons.
    /// </summary>
    public enum MessageBoxType
    {
        // the default: the one kind FlatMessageBoxViewModel draws in green
        Success,
        Information,
        Question,
        Error,
        Warning
    }

    /// <summary>
    /// The action of a message box's custom button.
    /// </summary>
    public delegate void RunCustomMessageBoxAction();
}
