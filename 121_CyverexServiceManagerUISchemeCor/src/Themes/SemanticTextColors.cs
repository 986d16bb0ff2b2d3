/*
 * Text colour slots of a theme, each a colour string. Each slot's JSON key is the camelCase name
 * in its Newtonsoft.Json JsonProperty attribute, which System.Text.Json does not read. Every slot
 * is optional, and unset slots are null.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.UIScheme.Core.Themes;
public class SemanticTextColors
{
    /// <summary>
    /// Renaming a C# property here does not change its JSON key; changing the attribute string
    /// does.
    /// </summary>
    [JsonProperty("accentButtonText")]
    public string AccentButtonText { get; set; }
    [JsonProperty("actionLink")]
    public string ActionLink { get; set; }
    [JsonProperty("actionLinkHovered")]
    public string ActionLinkHovered { get; set; }
    [JsonProperty("bodySubtext")]
    public string BodySubtext { get; set; }
    [JsonProperty("bodyText")]
    public string BodyText { get; set; }
    [JsonProperty("bodyTextChecked")]
    public string BodyTextChecked { get; set; }
    [JsonProperty("buttonText")]
    public string ButtonText { get; set; }
    [JsonProperty("buttonTextChecked")]
    public string ButtonTextChecked { get; set; }
    [JsonProperty("buttonTextCheckedHovered")]
    public string ButtonTextCheckedHovered { get; set; }
    /// <summary>
    /// Disabled, hovered, pressed and checked variants are separate slots, and this class does not
    /// fall back to the base colour.
    /// </summary>
    [JsonProperty("buttonTextDisabled")]
    public string ButtonTextDisabled { get; set; }
    [JsonProperty("buttonTextHovered")]
    public string ButtonTextHovered { get; set; }
    [JsonProperty("buttonTextPressed")]
    public string ButtonTextPressed { get; set; }
    [JsonProperty("disabledBodySubtext")]
    public string DisabledBodySubtext { get; set; }
    [JsonProperty("disabledBodyText")]
    public string DisabledBodyText { get; set; }
    [JsonProperty("disabledSubtext")]
    public string DisabledSubtext { get; set; }
    [JsonProperty("disabledText")]
    public string DisabledText { get; set; }
    /// <summary>
    /// Error and warning colours are plain strings like the rest, and no format is checked.
    /// </summary>
    [JsonProperty("errorText")]
    public string ErrorText { get; set; }
    [JsonProperty("inputPlaceholderText")]
    public string InputPlaceholderText { get; set; }
    [JsonProperty("inputText")]
    public string InputText { get; set; }
    [JsonProperty("inputTextHovered")]
    public string InputTextHovered { get; set; }
    [JsonProperty("link")]
    public string Link { get; set; }
    [JsonProperty("linkHovered")]
    public string LinkHovered { get; set; }
    [JsonProperty("listText")]
    public string ListText { get; set; }
    /// <summary>
    /// ListText and ListTextColor are distinct keys, so setting one leaves the other null.
    /// </summary>
    [JsonProperty("listTextColor")]
    public string ListTextColor { get; set; }
    /// <summary>
    /// Primary button text has its own default, disabled, hovered and pressed slots, beside the
    /// generic button ones.
    /// </summary>
    [JsonProperty("primaryButtonText")]
    public string PrimaryButtonText { get; set; }
    [JsonProperty("primaryButtonTextDisabled")]
    public string PrimaryButtonTextDisabled { get; set; }
    [JsonProperty("primaryButtonTextHovered")]
    public string PrimaryButtonTextHovered { get; set; }
    [JsonProperty("primaryButtonTextPressed")]
    public string PrimaryButtonTextPressed { get; set; }
    [JsonProperty("warningText")]
    public string WarningText { get; set; }
}
