namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

/// <summary>
/// Values for the type of a text field, kept as strings rather than an enum.
/// </summary>
public static class TextFieldTypes
{
    /// <summary>
    /// Standard text input that lets the user input any type of text.
    /// </summary>
    public const string Text = "text";

    /// <summary>
    /// Used for password input, this type of text field obscures the text entered so that it cannot be read.
    /// </summary>
    public const string Password = "password";

    /// <summary>
    /// Checkbox type of text field.
    /// </summary>
    public const string Checkbox = "checkbox";
}
