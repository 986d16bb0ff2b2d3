/*
 * Semantic colour slots for a theme, extending SemanticTextColors so that a serialized instance
 * carries the inherited keys together with these background, border, divider and state keys. Each
 * slot is a plain string stored under the camelCase key set by its attribute. Nothing here is
 * computed from a Palette, so keeping the two consistent is left to whoever fills them. Slots left
 * unset stay null, and they are written as null unless the serializer settings skip nulls.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.UIScheme.Core.Themes
{
    public class SemanticColors : SemanticTextColors
    {
        [JsonProperty("accentButtonBackground")]
        public string AccentButtonBackground { get; set; }
        [JsonProperty("blockingBackground")]
        public string BlockingBackground { get; set; }
        [JsonProperty("bodyBackground")]
        public string BodyBackground { get; set; }
        [JsonProperty("bodyDivider")]
        public string BodyDivider { get; set; }
        [JsonProperty("bodyFrameBackground")]
        public string BodyFrameBackground { get; set; }
        [JsonProperty("bodyFrameDivider")]
        public string BodyFrameDivider { get; set; }
        [JsonProperty("bodyStandoutBackground")]
        public string BodyStandoutBackground { get; set; }
        /// <summary>
        /// The Checked, Hovered, Pressed and Disabled variants are independent properties, so
        /// setting a base colour such as ButtonBackground fills none of them.
        /// </summary>
        [JsonProperty("buttonBackground")]
        public string ButtonBackground { get; set; }
        [JsonProperty("buttonBackgroundChecked")]
        public string ButtonBackgroundChecked { get; set; }
        [JsonProperty("buttonBackgroundCheckedHovered")]
        public string ButtonBackgroundCheckedHovered { get; set; }
        [JsonProperty("buttonBackgroundDisabled")]
        public string ButtonBackgroundDisabled { get; set; }
        [JsonProperty("buttonBackgroundHovered")]
        public string ButtonBackgroundHovered { get; set; }
        [JsonProperty("buttonBackgroundPressed")]
        public string ButtonBackgroundPressed { get; set; }
        [JsonProperty("buttonBorder")]
        public string ButtonBorder { get; set; }
        [JsonProperty("buttonBorderDisabled")]
        public string ButtonBorderDisabled { get; set; }
        [JsonProperty("defaultStateBackground")]
        public string DefaultStateBackground { get; set; }
        [JsonProperty("disabledBackground")]
        public string DisabledBackground { get; set; }
        [JsonProperty("errorBackground")]
        public string ErrorBackground { get; set; }
        [JsonProperty("focusBorder")]
        public string FocusBorder { get; set; }
        [JsonProperty("inputBackground")]
        public string InputBackground { get; set; }
        [JsonProperty("inputBackgroundChecked")]
        public string InputBackgroundChecked { get; set; }
        [JsonProperty("inputBackgroundCheckedHovered")]
        public string InputBackgroundCheckedHovered { get; set; }
        [JsonProperty("inputBorder")]
        public string InputBorder { get; set; }
        [JsonProperty("inputBorderHovered")]
        public string InputBorderHovered { get; set; }
        [JsonProperty("inputFocusBorderAlt")]
        public string InputFocusBorderAlt { get; set; }
        [JsonProperty("inputForegroundChecked")]
        public string InputForegroundChecked { get; set; }
        [JsonProperty("listBackground")]
        public string ListBackground { get; set; }
        [JsonProperty("listHeaderBackgroundHovered")]
        public string ListHeaderBackgroundHovered { get; set; }
        [JsonProperty("listHeaderBackgroundPressed")]
        public string ListHeaderBackgroundPressed { get; set; }
        [JsonProperty("listItemBackgroundChecked")]
        public string ListItemBackgroundChecked { get; set; }
        [JsonProperty("listItemBackgroundCheckedHovered")]
        public string ListItemBackgroundCheckedHovered { get; set; }
        [JsonProperty("listItemBackgroundHovered")]
        public string ListItemBackgroundHovered { get; set; }
        [JsonProperty("listText")]
        public string ListText { get; set; }
        [JsonProperty("menuBackground")]
        public string MenuBackground { get; set; }
        [JsonProperty("menuDivider")]
        public string MenuDivider { get; set; }
        [JsonProperty("menuHeader")]
        public string MenuHeader { get; set; }
        [JsonProperty("menuIcon")]
        public string MenuIcon { get; set; }
        [JsonProperty("menuItemBackgroundChecked")]
        public string MenuItemBackgroundChecked { get; set; }
        [JsonProperty("menuItemBackgroundHovered")]
        public string MenuItemBackgroundHovered { get; set; }
        [JsonProperty("menuItemBackgroundPressed")]
        public string MenuItemBackgroundPressed { get; set; }
        [JsonProperty("menuItemText")]
        public string MenuItemText { get; set; }
        [JsonProperty("menuItemTextHovered")]
        public string MenuItemTextHovered { get; set; }
        /// <summary>
        /// The primary-button slots are separate from the plain button slots, and neither set falls
        /// back to the other.
        /// </summary>
        [JsonProperty("primaryButtonBackground")]
        public string PrimaryButtonBackground { get; set; }
        [JsonProperty("primaryButtonBackgroundDisabled")]
        public string PrimaryButtonBackgroundDisabled { get; set; }
        [JsonProperty("primaryButtonBackgroundHovered")]
        public string PrimaryButtonBackgroundHovered { get; set; }
        [JsonProperty("primaryButtonBackgroundPressed")]
        public string PrimaryButtonBackgroundPressed { get; set; }
        [JsonProperty("primaryButtonBorder")]
        public string PrimaryButtonBorder { get; set; }
        [JsonProperty("smallInputBorder")]
        public string SmallInputBorder { get; set; }
        [JsonProperty("successBackground")]
        public string SuccessBackground { get; set; }
        [JsonProperty("variantBorder")]
        public string VariantBorder { get; set; }
        [JsonProperty("variantBorderHovered")]
        public string VariantBorderHovered { get; set; }
        [JsonProperty("warningBackground")]
        public string WarningBackground { get; set; }
        [JsonProperty("warningHighlight")]
        public string WarningHighlight { get; set; }
    }
}
