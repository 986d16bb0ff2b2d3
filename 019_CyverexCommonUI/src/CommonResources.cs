namespace Cyverex.CommonUI
{
    using System.Windows;

    /// <summary>
    /// Defines keys used to get resources from the common theme file.
    /// </summary>
    public static class CommonResources
    {
        #region DefaultForeground
        /// <summary>
        /// Defines key used to get the System DefaultForegroundColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultForegroundColorKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultForegroundColorKey");

        /// <summary>
        /// Defines key used to get the System DefaultLightForegroundColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultLightForegroundColorKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultLightForegroundColorKey");
        #endregion

        #region Highlight
        /// <summary>
        /// Defines key used to get the System HighlightColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HighlightColorKey =
            new ComponentResourceKey(typeof(CommonResources), "HighlightColorKey");

        /// <summary>
        /// Defines key used to get the System HighlightLightColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HighlightLightColorKey =
            new ComponentResourceKey(typeof(CommonResources), "HighlightLightColorKey");

        /// <summary>
        /// Defines key used to get the System HighlightBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HighlightBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HighlightBrushKey");

        /// <summary>
        /// Defines key used to get the System HighlightLightBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HighlightLightBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HighlightLightBrushKey");
        #endregion

        #region DefaultBackground
        /// <summary>
        /// Defines key used to get the System DefaultBackgroundColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultBackgroundColorKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultBackgroundColorKey");

        /// <summary>
        /// Defines key used to get the System DefaultLightBackgroundColor resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultLightBackgroundColorKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultLightBackgroundColorKey");
        #endregion

        #region DefaultBorder
        /// <summary>
        /// Defines key used to get the System DefaultBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultBorderErrorBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultBorderErrorBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultBorderErrorBrushKey");
        #endregion

        #region DefaultForeground
        /// <summary>
        /// Defines key used to get the System DefaultForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultLightForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultLightForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultLightForegroundBrushKey");
        #endregion

        #region DefaultFont
        /// <summary>
        /// Defines key used to get the System DefaultFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultFontSizeKey");

        /// <summary>
        /// Defines key used to get the System DefaultFontFamily resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultFontFamilyKey = SystemFonts.MessageFontFamilyKey;

        /// <summary>
        /// Defines key used to get the System DefaultFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultFontWeightKey");
        #endregion

        #region DefaultBackground
        /// <summary>
        /// Defines key used to get the System DefaultBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultLightBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultLightBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultLightBackgroundBrushKey");
        #endregion

        #region Dialog
        /// <summary>
        /// Defines key used to get the System DialogBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogFooterBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogFooterBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogFooterBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogFooterForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogFooterForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogFooterForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogNavigationForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogNavigationForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogNavigationForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogNavigationFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogNavigationFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogNavigationFontSizeKey");

        /// <summary>
        /// Defines key used to get the System DialogNavigationFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogNavigationFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogNavigationFontWeightKey");

        /// <summary>
        /// Defines key used to get the System DialogHeaderForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogHeaderForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogHeaderForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DialogHeaderFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogHeaderFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogHeaderFontSizeKey");

        /// <summary>
        /// Defines key used to get the System DialogHeaderFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DialogHeaderFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "DialogHeaderFontWeightKey");
        #endregion

        #region Status
        /// <summary>
        /// Defines key used to get the System ProgressBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ProgressBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ProgressBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusErrorBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusErrorBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusErrorBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusErrorForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusErrorForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusErrorForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusErrorGlyphBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusErrorGlyphBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusErrorGlyphBrushKey");
        
        /// <summary>
        /// Defines key used to get the System StatusWarningBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusWarningBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusWarningBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusWarningForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusWarningForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusWarningForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusWarningGlyphBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusWarningGlyphBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusWarningGlyphBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusSuccessBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusSuccessBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusSuccessBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusSuccessForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusSuccessForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusSuccessForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusSuccessGlyphBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusSuccessGlyphBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusSuccessGlyphBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusInactiveBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusInactiveBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusInactiveBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusInactiveForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusInactiveForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusInactiveForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusInactiveGlyphBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusInactiveGlyphBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusInactiveGlyphBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusActiveBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusActiveBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusActiveBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusHighlightBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusHighlightBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusHighlightBrushKey");

        /// <summary>
        /// Defines key used to get the System StatusActiveGlyphBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey StatusActiveGlyphBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "StatusActiveGlyphBrushKey");
        #endregion

        #region Selection
        /// <summary>
        /// Defines key used to get the System SelectionBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SelectionBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "SelectionBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System SelectionForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SelectionForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "SelectionForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System SecondarySelectionBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SecondarySelectionBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "SecondarySelectionBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System SecondarySelectionForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SecondarySelectionForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "SecondarySelectionForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System HoverSelectionBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HoverSelectionBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HoverSelectionBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System HoverSelectionForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HoverSelectionForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HoverSelectionForegroundBrushKey");
        #endregion

        #region Button
        #region DefaultButton
        /// <summary>
        /// Defines key used to get the System DefaultButtonBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonHoverBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonHoverBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonHoverBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonHoverBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonHoverBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonHoverBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonHoverForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonHoverForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonHoverForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonPressedBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonPressedBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonPressedBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonPressedBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonPressedBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonPressedBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonPressedForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonPressedForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonPressedForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonDisabledBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonDisabledBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonDisabledBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonDisabledBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonDisabledBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonDisabledBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System DefaultButtonDisabledForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultButtonDisabledForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultButtonDisabledForegroundBrushKey");
        #endregion

        #region Button
        /// <summary>
        /// Defines key used to get the System ButtonBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonHoverBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonHoverBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonHoverBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonHoverBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonHoverBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonHoverBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonHoverForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonHoverForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonHoverForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonPressedBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonPressedBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonPressedBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonPressedBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonPressedBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonPressedBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonPressedForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonPressedForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonPressedForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonDisabledBorderBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonDisabledBorderBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonDisabledBorderBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonDisabledBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonDisabledBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonDisabledBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonDisabledForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonDisabledForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonDisabledForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System ButtonFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonFontSizeKey");

        /// <summary>
        /// Defines key used to get the System ButtonFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ButtonFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "ButtonFontWeightKey");
        #endregion

        #region HyperlinkButton
        /// <summary>
        /// Defines key used to get the System HyperlinkForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HyperlinkForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HyperlinkForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System HyperlinkHoverForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HyperlinkHoverForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HyperlinkHoverForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System HyperlinkPressedForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HyperlinkPressedForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "HyperlinkPressedForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System HyperlinkButtonStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey HyperlinkButtonStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "HyperlinkButtonStyleKey");
        #endregion
        #endregion

        #region SectionHeader
        /// <summary>
        /// Defines key used to get the System SectionHeaderForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SectionHeaderForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "SectionHeaderForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System SectionHeaderFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SectionHeaderFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "SectionHeaderFontSizeKey");

        /// <summary>
        /// Defines key used to get the System SectionHeaderFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey SectionHeaderFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "SectionHeaderFontWeightKey");
        #endregion

        #region Input
        /// <summary>
        /// Defines key used to get the System InputBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputHoverBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputHoverBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputHoverBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputHoverForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputHoverForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputHoverForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputActiveBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputActiveBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputActiveBackgroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputActiveForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputActiveForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputActiveForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "InputFontSizeKey");

        /// <summary>
        /// Defines key used to get the System InputFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "InputFontWeightKey");

        /// <summary>
        /// Defines key used to get the System InputHeaderForegroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputHeaderForegroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "InputHeaderForegroundBrushKey");

        /// <summary>
        /// Defines key used to get the System InputHeaderFontSize resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputHeaderFontSizeKey =
            new ComponentResourceKey(typeof(CommonResources), "InputHeaderFontSizeKey");

        /// <summary>
        /// Defines key used to get the System InputHeaderFontWeight resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey InputHeaderFontWeightKey =
            new ComponentResourceKey(typeof(CommonResources), "InputHeaderFontWeightKey");
        #endregion

        #region Filter
        /// <summary>
        /// Defines key used to get the System FilteredBackgroundBrush resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey FilteredBackgroundBrushKey =
            new ComponentResourceKey(typeof(CommonResources), "FilteredBackgroundBrushKey");
        #endregion

        #region ProgressBar
        /// <summary>
        /// Defines key used to get the System ProgressBarStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ProgressBarStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "ProgressBarStyleKey");

        /// <summary>
        /// Defines key used to get the System ProgressCancelButtonStyleKey resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey ProgressCancelButtonStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "ProgressCancelButtonStyleKey");
        #endregion

        #region Slider
        /// <summary>
        /// Defines key used to get the System EmphasizingHorizontalThumbStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey EmphasizingHorizontalThumbStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "EmphasizingHorizontalThumbStyleKey");

        /// <summary>
        /// Defines key used to get the System EmphasizingVerticalThumbStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey EmphasizingVerticalThumbStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "EmphasizingVerticalThumbStyleKey");
        #endregion

        #region Tile
        /// <summary>
        /// Defines key used to get the System DefaultTileHeaderStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultTileHeaderStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultTileHeaderStyleKey");

        /// <summary>
        /// Defines key used to get the System DefaultTileInformationTextStyle resource from the resource dictionary.
        /// </summary>
        public static readonly ResourceKey DefaultTileInformationTextStyleKey =
            new ComponentResourceKey(typeof(CommonResources), "DefaultTileInformationTextStyleKey");
        #endregion
    }
}
