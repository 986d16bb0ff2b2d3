/*
 * Theme colour palette with one string per named colour. Each value is written to and read from
 * JSON under the camelCase key fixed by its JsonProperty attribute, so renaming a C# property
 * leaves the JSON unchanged, while editing an attribute name changes the key that consumers see.
 * Values are neither parsed nor validated, and any string passes through as is. Properties have no
 * defaults: a key missing from the input leaves its property null, and a null is written back
 * unless the serializer settings omit nulls. Under Newtonsoft's default settings, incoming keys
 * that match no attribute are ignored.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.UIScheme.Core.Themes
{
    public class Palette
    {
        [JsonProperty("accent")]
        public string Accent { get; set; }

        [JsonProperty("black")]
        public string Black { get; set; }

        /// <summary>
        /// The whole name, including its numeric suffix, is the JSON key and must match exactly.
        /// </summary>
        [JsonProperty("blackTranslucent40")]
        public string BlackTranslucent40 { get; set; }

        [JsonProperty("blue")]
        public string Blue { get; set; }

        [JsonProperty("blueDark")]
        public string BlueDark { get; set; }

        [JsonProperty("blueLight")]
        public string BlueLight { get; set; }

        [JsonProperty("blueMid")]
        public string BlueMid { get; set; }

        [JsonProperty("green")]
        public string Green { get; set; }

        [JsonProperty("greenDark")]
        public string GreenDark { get; set; }

        [JsonProperty("greenLight")]
        public string GreenLight { get; set; }

        [JsonProperty("magenta")]
        public string Magenta { get; set; }

        [JsonProperty("magentaDark")]
        public string MagentaDark { get; set; }

        [JsonProperty("magentaLight")]
        public string MagentaLight { get; set; }

        [JsonProperty("neutralDark")]
        public string NeutralDark { get; set; }

        [JsonProperty("neutralLight")]
        public string NeutralLight { get; set; }

        [JsonProperty("neutralLighter")]
        public string NeutralLighter { get; set; }

        [JsonProperty("neutralLighterAlt")]
        public string NeutralLighterAlt { get; set; }

        [JsonProperty("neutralPrimary")]
        public string NeutralPrimary { get; set; }

        [JsonProperty("neutralPrimaryAlt")]
        public string NeutralPrimaryAlt { get; set; }

        [JsonProperty("neutralQuaternary")]
        public string NeutralQuaternary { get; set; }

        [JsonProperty("neutralQuaternaryAlt")]
        public string NeutralQuaternaryAlt { get; set; }

        [JsonProperty("neutralSecondary")]
        public string NeutralSecondary { get; set; }

        [JsonProperty("neutralSecondaryAlt")]
        public string NeutralSecondaryAlt { get; set; }

        [JsonProperty("neutralTertiary")]
        public string NeutralTertiary { get; set; }

        [JsonProperty("neutralTertiaryAlt")]
        public string NeutralTertiaryAlt { get; set; }

        [JsonProperty("orange")]
        public string Orange { get; set; }

        [JsonProperty("orangeLight")]
        public string OrangeLight { get; set; }

        [JsonProperty("orangeLighter")]
        public string OrangeLighter { get; set; }

        [JsonProperty("purple")]
        public string Purple { get; set; }

        [JsonProperty("purpleDark")]
        public string PurpleDark { get; set; }

        [JsonProperty("purpleLight")]
        public string PurpleLight { get; set; }

        [JsonProperty("red")]
        public string Red { get; set; }

        [JsonProperty("redDark")]
        public string RedDark { get; set; }

        [JsonProperty("teal")]
        public string Teal { get; set; }

        [JsonProperty("tealDark")]
        public string TealDark { get; set; }

        [JsonProperty("tealLight")]
        public string TealLight { get; set; }

        [JsonProperty("themeDark")]
        public string ThemeDark { get; set; }

        [JsonProperty("themeDarkAlt")]
        public string ThemeDarkAlt { get; set; }

        [JsonProperty("themeDarker")]
        public string ThemeDarker { get; set; }

        [JsonProperty("themeLight")]
        public string ThemeLight { get; set; }

        [JsonProperty("themeLighter")]
        public string ThemeLighter { get; set; }

        [JsonProperty("themeLighterAlt")]
        public string ThemeLighterAlt { get; set; }

        [JsonProperty("themePrimary")]
        public string ThemePrimary { get; set; }

        [JsonProperty("themeSecondary")]
        public string ThemeSecondary { get; set; }

        [JsonProperty("themeTertiary")]
        public string ThemeTertiary { get; set; }

        [JsonProperty("white")]
        public string White { get; set; }

        [JsonProperty("whiteTranslucent40")]
        public string WhiteTranslucent40 { get; set; }

        [JsonProperty("yellow")]
        public string Yellow { get; set; }

        [JsonProperty("yellowDark")]
        public string YellowDark { get; set; }

        [JsonProperty("yellowLight")]
        public string YellowLight { get; set; }
    }
}
