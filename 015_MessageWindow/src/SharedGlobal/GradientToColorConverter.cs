/*
 * Maps a string key, passed as the binding's ConverterParameter, to a theme value read from
 * SkinSettingsAccess.resourceMap, so XAML can pull skin colors, brushes, gradient offsets and logo
 * images through one converter. The bound value is never read; the parameter alone picks the case.
 * Most keys parse the stored string with ColorConverter into a Color or with BrushConverter into a
 * Brush. Two keys yield a double, and two logo keys build a BitmapImage chosen by edition flags on
 * BackupConfig.Instance. Every lookup happens at conversion time, so the map must be filled before
 * the first binding evaluates, and later changes appear only when a binding converts again.
 */
using Shared;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BackupUtilities;

namespace SharedGlobal
{
    /// <summary>
    /// The object returned varies by key (Color, Brush, double or BitmapImage), so each XAML use
    /// must pair a key with a target property of the matching type.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToColorConverter : IValueConverter
    {
        /// <summary>
        /// Switches on the parameter cast to string: a non-string parameter makes the cast throw
        /// InvalidCastException, while a null parameter matches no case and lands in default. The
        /// suppression attribute only silences the analyzer's unused-parameter notice, since value,
        /// targetType and culture take no part in the result. Most cases read resourceMap with the
        /// same text as their label, so adding a theme entry means adding both a map key and a case
        /// here.
        /// </summary>
        [SuppressMessage("Stye", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            /////////////////////////////////////////////////////////////////////
            // Main Window and Main Window Inner Border Gradients based on Theme
            /////////////////////////////////////////////////////////////////////
            switch ((string)parameter)
            {
                // The first groups return Color rather than Brush. ColorConverter parses the
                // stored string, so a value such as "#FF336699" becomes a Color with alpha 255 and
                // red, green and blue 0x33, 0x66 and 0x99. A string that is not a valid color
                // makes the parse throw instead of returning a fallback.
                case "ColorMainGradient1":
                    // ConvertFromString hands back a boxed object; the cast to Color unboxes it,
                    // and the method's object return boxes it again.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient1"]);

                case "ColorMainGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient2"]);

                case "ColorMainGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient3"]);

                case "ColorMainGradient4":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient4"]);

                case "ColorMainGradient5":
                    // There are five main-gradient keys. Each reads only its own map entry, so a
                    // theme can change one of the five without affecting the others.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient5"]);

                /////////////////////////////////////////////////////////////////////
                // Settings Window Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorSettingsGradient1":
                    // The settings-window keys mirror the five main-window keys one for one but
                    // read separate map entries, so the settings window can carry a different
                    // gradient under the same theme.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient1"]);

                case "ColorSettingsGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient2"]);

                case "ColorSettingsGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient3"]);

                case "ColorSettingsGradient4":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient4"]);

                case "ColorSettingsGradient5":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient5"]);

                /////////////////////////////////////////////////////////////////////
                // Main Window Inner Border Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMainInnerGradient1":
                    // Only two inner-border entries exist. A binding asking for a third inner
                    // gradient key finds no case and falls through to default, receiving the
                    // ColorMainGradient1 Color instead of an error.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainInnerGradient1"]);

                case "ColorMainInnerGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainInnerGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Main Window Caption Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMainCaptionGradient1":
                    // For the caption pair, as for the other keys, label and map key are the same
                    // text, so a rename has to change both the XAML parameter and the theme entry.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainCaptionGradient1"]);

                case "ColorMainCaptionGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainCaptionGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Top Source Formatter Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterTopSrcGradient1":
                    // Formatter gradients come in four pairs, top and bottom for source and
                    // target, eight Color keys in all, each pair reading two separate entries.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopSrcGradient1"]);

                case "ColorFormatterTopSrcGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopSrcGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Bottom Source Formatter Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterBtmSrcGradient1":
                    // The Btm and Src abbreviations in the label must match the XAML parameter
                    // exactly, because the switch compares strings ordinally and case-sensitively;
                    // "colorformatterbtmsrcgradient1" would reach default.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmSrcGradient1"]);

                case "ColorFormatterBtmSrcGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmSrcGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Top Target Formatter Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterTopTrgGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopTrgGradient1"]);

                case "ColorFormatterTopTrgGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopTrgGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Bottom Target Formatter Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterBtmTrgGradient1":
                    // This is the last formatter pair. A request for a Gradient3 key in any
                    // formatter group has no case and reaches default.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmTrgGradient1"]);

                case "ColorFormatterBtmTrgGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmTrgGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Help Popup Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorHelpPopupGradient1":
                    // The help popup also has two offset keys further down that return doubles
                    // rather than Colors; both sets come from the same map.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupGradient1"]);

                case "ColorHelpPopupGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Column/Tab Item Column Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorColumnGradient1":
                    // The parse runs again on every conversion, so a binding that re-evaluates
                    // after the map entry changes picks up the new Color.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnGradient1"]);

                case "ColorColumnGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // VhdList Window Body Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorVhdListGradient1":
                    // The VhdList body pair and the header pair below read separate map entries,
                    // so the header border can differ from the body under one theme.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListGradient1"]);

                case "ColorVhdListGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // VhdList Window Header Border Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorVhdListTopGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListTopGradient1"]);

                case "ColorVhdListTopGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListTopGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Source/Target Column SplitButton Highlight Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorColumnHighlightGradient1":
                    // Highlight and hover each have their own Gradient1 and Gradient2 entries,
                    // four keys in this group, so the two states of a column button are colored
                    // independently.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHighlightGradient1"]);

                case "ColorColumnHighlightGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHighlightGradient2"]);

                case "ColorColumnHoverGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHoverGradient1"]);

                case "ColorColumnHoverGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHoverGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Toggle Switch Gradients based on Theme and Source/Target Column Items
                /////////////////////////////////////////////////////////////////////
                case "ColorToggleSwitchOffGradient1":
                    // The toggle switch keys come as an off triple and an on triple, six Color
                    // keys. The text brushes for the two states are the ColorToggleSwitchTextOn
                    // and ColorToggleSwitchTextOff cases further down, which return Brush instead.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOffGradient1"]);

                case "ColorToggleSwitchOffGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOffGradient2"]);

                case "ColorToggleSwitchOffGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOffGradient3"]);

                case "ColorToggleSwitchOnGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOnGradient1"]);

                case "ColorToggleSwitchOnGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOnGradient2"]);

                case "ColorToggleSwitchOnGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchOnGradient3"]);

                /////////////////////////////////////////////////////////////////////
                // About Window Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorAboutGradient1":
                    // The about window uses three Color gradient entries here. Its background and
                    // text further down are Brush keys, so XAML must not swap the two kinds.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient1"]);

                case "ColorAboutGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient2"]);

                case "ColorAboutGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient3"]);

                /////////////////////////////////////////////////////////////////////
                // Special Border Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMiscBorderBright2":
                    // ColorMiscBorderBright2 returns a Color, while ColorMiscBorderBright further
                    // down returns a Brush; the two keys differ in return type as well as map
                    // entry.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscBorderBright2"]);

                /////////////////////////////////////////////////////////////////////
                // Source Device Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorSourceDeviceGradient1":
                    // The source and target device pairs read distinct entries, so the two sides
                    // can be themed apart.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSourceDeviceGradient1"]);

                case "ColorSourceDeviceGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSourceDeviceGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Target Device Gradients based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorTargetDeviceGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorTargetDeviceGradient1"]);

                case "ColorTargetDeviceGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorTargetDeviceGradient2"]);

                /////////////////////////////////////////////////////////////////////
                // Treeview
                /////////////////////////////////////////////////////////////////////
                case "ColorTreeSelected":
                    // This is the last Color key before the Brush groups. From the next case on, a
                    // new BrushConverter parses the stored string.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorTreeSelected"]);

                /////////////////////////////////////////////////////////////////////
                // Common Foreground/Text colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "PrimaryText":
                    // For a color string such as "#FF336699", BrushConverter yields a
                    // SolidColorBrush of that color. These three labels drop the Color prefix that
                    // their map keys carry, so PrimaryText reads ColorPrimaryText.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"]);

                case "SecondaryText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSecondaryText"]);

                case "HighlightText":
                    // HighlightText likewise reads ColorHighlightText. A XAML parameter of
                    // ColorHighlightText would not match here and would fall to default, returning
                    // a Color rather than a Brush.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHighlightText"]);

                /////////////////////////////////////////////////////////////////////
                // Common Border Settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorBorder1":
                    // Border brushes 1 to 3 keep the Color prefix in both label and map key,
                    // unlike the text keys above.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder1"]);

                case "ColorBorder2":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder2"]);

                case "ColorBorder3":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder3"]);

                /////////////////////////////////////////////////////////////////////
                // Common Element Settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorAboutBackground":
                    // The about window has both the Color gradient keys above and these Brush keys
                    // for its background and text.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutBackground"]);

                case "ColorAboutText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutText"]);

                case "ColorCloseButtonBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorCloseButtonBackground"]);

                case "ColorToggleSwitchTextOn":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchTextOn"]);

                case "ColorToggleSwitchTextOff":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchTextOff"]);

                case "ColorHelpFlyover":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpFlyover"]);

                /////////////////////////////////////////////////////////////////////
                // Other Common Misc Colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorHelpPopupTitle":
                    // The help popup title and its border are brushes separate from the popup's
                    // Color gradients higher up.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupTitle"]);

                case "ColorHelpPopupTitleBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupTitleBorder"]);

                case "ColorMiscText1":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscText1"]);

                case "ColorMiscBorderBright":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscBorderBright"]);

                case "ColorFontLauncherMsg":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFontLauncherMsg"]);

                /////////////////////////////////////////////////////////////////////
                // Source Partition/Format Background settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorSrcPartitionBackground":
                    // Source and target each get a partition background and a format background,
                    // four Brush keys across the two groups.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSrcPartitionBackground"]);

                case "ColorSrcFormatBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSrcFormatBackground"]);

                /////////////////////////////////////////////////////////////////////
                // Target Partition/Format Background settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorTrgPartitionBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorTrgPartitionBackground"]);

                case "ColorTrgFormatBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorTrgFormatBackground"]);

                /////////////////////////////////////////////////////////////////////
                // Formatter Source/Target Inner Border Background settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterSrcInnerBackground":
                    // These formatter inner backgrounds are Brush keys, while the formatter's top
                    // and bottom gradients above return Colors.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterSrcInnerBackground"]);

                case "ColorFormatterTrgInnerBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTrgInnerBackground"]);

                /////////////////////////////////////////////////////////////////////
                // License Agreement Top Text color based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorLicenseAgreeTopText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorLicenseAgreeTopText"]);

                /////////////////////////////////////////////////////////////////////
                // Launcher Window Stage Boarder and Text colors based on Theme 
                /////////////////////////////////////////////////////////////////////
                case "ColorBorderLauncher":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorderLauncher"]);

                /////////////////////////////////////////////////////////////////////
                // Launcher Window Stage Toolkit progress background colors based on Theme 
                /////////////////////////////////////////////////////////////////////
                case "ColorFlashAdkStage":
                    // The launcher stage brushes are one stage color, four numbered progress
                    // colors and a progress back color, six keys in all, each an independent map
                    // entry.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashAdkStage"]);

                case "ColorFlashAdkProgress1":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashAdkProgress1"]);

                case "ColorFlashAdkProgress2":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashAdkProgress2"]);

                case "ColorFlashAdkProgress3":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashAdkProgress3"]);

                case "ColorFlashAdkProgress4":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashAdkProgress4"]);

                case "ColorFlashProgressBack":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashProgressBack"]);

                /////////////////////////////////////////////////////////////////////
                // Options Page Title border settings based on Theme
                // Options page background needs special border. Default backs are inherited
                /////////////////////////////////////////////////////////////////////
                case "ColorOptionsBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsBackground"]);

                case "ColorOptionsTitleBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsTitleBorder"]);

                case "ColorOptionsBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsBorder"]);

                /////////////////////////////////////////////////////////////////////
                // Formatter Used Space settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorFormatterUsedSpaceText":
                    // The used-space text and rectangle brushes are read separately, so the
                    // rectangle fill and its label text can contrast.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterUsedSpaceText"]);

                case "ColorFormatterUsedSpaceRect":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterUsedSpaceRect"]);

                /////////////////////////////////////////////////////////////////////
                // Item Monitor colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMonitorItemForeground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMonitorItemForeground"]);

                /////////////////////////////////////////////////////////////////////
                // Image Logo Colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMainCaption":
                    // This key returns a Brush parsed from ColorMainCaption. The logo bitmaps
                    // themselves come from the ImageLogo cases near the end, which read no theme
                    // entry.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainCaption"]);

                /////////////////////////////////////////////////////////////////////
                // Message Dialog colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMessageTextDark":
                    // Both dark and light message text brushes are available; the XAML chooses
                    // between them by binding one key or the other.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMessageTextDark"]);

                case "ColorMessageTextLight":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMessageTextLight"]);

                /////////////////////////////////////////////////////////////////////
                // ListView Highlight Item column colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorListHighlight":
                    // The list highlight and selected states each have a fill brush and a border
                    // brush, four keys across these two groups.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorListHighlight"]);

                case "ColorListHighlightBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorListHighlightBorder"]);

                /////////////////////////////////////////////////////////////////////
                // ListView Selected Item column colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorListSelected":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorListSelected"]);

                case "ColorListSelectedBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorListSelectedBorder"]);

                /////////////////////////////////////////////////////////////////////
                // Monitor status colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMonitorStatus":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);

                /////////////////////////////////////////////////////////////////////
                // Data Browser colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorTimeSelectorBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorTimeSelectorBackground"]);

                case "ColorDataBrowserBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorDataBrowserBorder"]);

                case "ColorBrowserSelectedTabForeground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBrowserSelectedTabForeground"]);

                /////////////////////////////////////////////////////////////////////
                // Misc Buttons colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorButtonPressBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorButtonPressBackground"]);

                /////////////////////////////////////////////////////////////////////
                // Restore Total colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorRestoreTotalBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorRestoreTotalBackground"]);

                case "ColorRestoreTotalBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorRestoreTotalBorder"]);

                /////////////////////////////////////////////////////////////////////
                // Misc Progress Results and Borders colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorProgressResultsInnerBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorProgressResultsInnerBackground"]);

                case "ColorProgressBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorProgressBorder"]);

                /////////////////////////////////////////////////////////////////////
                // Misc Progress and Results colors based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorMessageBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMessageBackground"]);

                /////////////////////////////////////////////////////////////////////
                // VhdMounter Format Background settings based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorVhdFormatBackground":
                    // This is the last Brush key; the cases below return doubles and then images.
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdFormatBackground"]);

                /////////////////////////////////////////////////////////////////////
                // Help Popup Gradients Offsets based on Theme
                /////////////////////////////////////////////////////////////////////
                case "ColorHelpPopupGradientOffset1":
                    return System.Convert.ToDouble(SkinSettingsAccess.resourceMap["ColorHelpPopupGradientOffset1"], System.Globalization.CultureInfo.InvariantCulture);

                case "ColorHelpPopupGradientOffset2":
                    // The second offset uses the same invariant parse. Nothing here checks that
                    // the two offsets are ordered or lie between 0 and 1, so the theme values pass
                    // through as stored.
                    return System.Convert.ToDouble(SkinSettingsAccess.resourceMap["ColorHelpPopupGradientOffset2"], System.Globalization.CultureInfo.InvariantCulture);

                /////////////////////////////////////////////////////////////////////
                // Logo Gradient Images based on Theme and Software Edition
                /////////////////////////////////////////////////////////////////////
                case "ImageLogoLarge":
                    // Logo choice ignores the theme map and tests edition flags on
                    // BackupConfig.Instance in a fixed order. The first true flag wins, so with
                    // both the professional and express flags set the result is Logo.png.
                    if (BackupConfig.Instance.ConfigProfessionalSoftware)
                    {
                        // The pack URI names Images/Logo.png inside the referenced AppImages
                        // assembly; each conversion constructs a new BitmapImage from it.
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/Logo.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigExpressSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExpress.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigExecutiveSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExecutive.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigCloningSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigSystemAnalyzer)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoAnalyzer.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigFlashInstallerSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoFlashInstaller.png", UriKind.Absolute));
                    }
                    else
                    {
                        // Reached only when none of the six edition flags tested above is true.
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoSurvival.png", UriKind.Absolute));
                    }

                case "ImageLogoSmall":
                    // The small logo follows the large-logo order with -small file names, and adds
                    // a SecureBoot test between cloning and analyzer.
                    if (BackupConfig.Instance.ConfigProfessionalSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/Logo-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigExpressSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExpress-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigExecutiveSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExecutive-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigCloningSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigSecureBootSoftware)
                    {
                        // The SecureBoot branch shares LogoTransfer-small.png with the cloning
                        // branch above.
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigSystemAnalyzer)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoAnalyzer-small.png", UriKind.Absolute));
                    }
                    else if (BackupConfig.Instance.ConfigFlashInstallerSoftware)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoFlashInstaller-small.png", UriKind.Absolute));
                    }
                    else
                    {
                        // Reached only when none of the seven flags tested in this chain is true.
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoSurvival-small.png", UriKind.Absolute));
                    }

                /////////////////////////////////////////////////////////////////////
                // Default if no match in switch case
                /////////////////////////////////////////////////////////////////////
                default:
                    // Any unmatched or null parameter returns the ColorMainGradient1 Color, so a
                    // misspelled key shows up as that color rather than as a missing value.
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient1"]);
            }
        }

        /// <summary>
        /// Conversion runs one way only. A binding that pushes a value back to the source reaches
        /// this method and gets NotImplementedException, so bindings using this converter must be
        /// OneWay or OneTime.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
