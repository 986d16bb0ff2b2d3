namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// The kind of a flat message box: its icon and buttons.
    /// </summary>
    public enum MessageBoxType
    {
        Information,
        Question,
        Error,
        Warning,
        Success
    }

    /// <summary>
    /// The action of a message box's custom button.
    /// </summary>
    public delegate void RunCustomMessageBoxAction();
}
