/*
 * Four WPF value converters that turn skin settings from SkinSettingsAccess.resourceMap into the
 * object a XAML property needs. The binding's ConverterParameter picks the setting, and the bound
 * value is never read. Each call parses the stored string again into a Color, Brush, double, Point
 * or BitmapImage, so the current map entry is used whenever the binding is evaluated. The two logo
 * cases choose an image from BackupConfig.Instance flags instead of the map. Every ConvertBack
 * throws NotSupportedException, so these converters only work in bindings that never write back to
 * the source.
 */
using BackupUtilities;
using Shared;
using System;
using System.Windows;
using System.Windows.Media;

namespace SharedGlobal
{
    /// <summary>
    /// Converts a string to color based on parameter.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
    public class GradientToColorConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Picks a skin setting by the ConverterParameter, and the type of the result depends on
        /// which case matches. The cast to string throws InvalidCastException if the parameter is
        /// not a string. A null parameter matches no case and reaches the fallback at the end. The
        /// value, targetType and culture arguments are not used.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string line = string.Empty;

            // The cases fall into groups by return type: gradient stops come back as Color, solid
            // fills as Brush, the help popup offsets as double, and the logos as BitmapImage. The
            // XAML target must expect the type of its group, for example GradientStop.Color for
            // the Color cases. In most cases the parameter is also the map key. PrimaryText and
            // SecondaryText are the exceptions and read ColorPrimaryText and ColorSecondaryText.
            switch ((string)parameter)
            {
                // The Color cases unbox the result of ColorConverter.ConvertFromString. The stored
                // string is read as a WPF color text, so "#FF0000FF" gives an opaque Color with
                // A=255, R=0, G=0, B=255. A string the converter cannot parse throws here instead
                // of returning a default.
                case "ColorMainGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient1"]);
                case "ColorMainGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient2"]);
                case "ColorMainGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient3"]);
                case "ColorMainGradient4":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient4"]);
                case "ColorMainGradient5":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient5"]);
                case "ColorSettingsGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient1"]);
                case "ColorSettingsGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient2"]);
                case "ColorSettingsGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient3"]);
                case "ColorSettingsGradient4":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient4"]);
                case "ColorSettingsGradient5":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSettingsGradient5"]);

                // The inner, caption and formatter gradient keys use the same Color parsing. Each
                // parameter is passed through as its own map key, so a new key only needs a
                // matching case and entry.
                case "ColorMainInnerGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainInnerGradient1"]);
                case "ColorMainInnerGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainInnerGradient2"]);
                case "ColorMainCaptionGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainCaptionGradient1"]);
                case "ColorMainCaptionGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainCaptionGradient2"]);
                case "ColorFormatterTopSrcGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopSrcGradient1"]);
                case "ColorFormatterTopSrcGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopSrcGradient2"]);
                case "ColorFormatterBtmSrcGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmSrcGradient1"]);
                case "ColorFormatterBtmSrcGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmSrcGradient2"]);
                case "ColorFormatterTopTrgGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopTrgGradient1"]);
                case "ColorFormatterTopTrgGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTopTrgGradient2"]);
                case "ColorFormatterBtmTrgGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmTrgGradient1"]);
                case "ColorFormatterBtmTrgGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterBtmTrgGradient2"]);
                // The help popup stops are returned as Color here, while their offsets come as
                // doubles from the ColorHelpPopupGradientOffset cases further down. A gradient in
                // XAML needs both converters pointed at the matching pair of keys.
                case "ColorHelpPopupGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupGradient1"]);
                case "ColorHelpPopupGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupGradient2"]);
                case "ColorColumnGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnGradient1"]);
                case "ColorColumnGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnGradient2"]);
                case "ColorVhdListGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListGradient1"]);
                case "ColorVhdListGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListGradient2"]);
                case "ColorVhdListTopGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListTopGradient1"]);
                case "ColorVhdListTopGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorVhdListTopGradient2"]);
                case "ColorColumnHighlightGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHighlightGradient1"]);
                case "ColorColumnHighlightGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHighlightGradient2"]);
                case "ColorColumnHoverGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHoverGradient1"]);
                case "ColorColumnHoverGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorColumnHoverGradient2"]);
                // The toggle switch has three Color stops for each state. A template that binds
                // all three stops expects keys 1 to 3 for both the Off and On prefixes.
                case "ColorToggleSwitchOffGradient1":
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
                case "ColorAboutGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient1"]);
                case "ColorAboutGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient2"]);
                case "ColorAboutGradient3":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorAboutGradient3"]);
                // ColorMiscBorderBright2 comes back as a Color, but ColorMiscBorderBright further
                // down comes back as a Brush. The parameter, not the similar name, decides which
                // type the binding gets.
                case "ColorMiscBorderBright2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscBorderBright2"]);
                case "ColorSourceDeviceGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSourceDeviceGradient1"]);
                case "ColorSourceDeviceGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorSourceDeviceGradient2"]);
                case "ColorTargetDeviceGradient1":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorTargetDeviceGradient1"]);
                case "ColorTargetDeviceGradient2":
                    return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorTargetDeviceGradient2"]);

                // The Brush cases build a new BrushConverter on each call and parse the same kind
                // of color string. "#FF00FF00" gives a green brush that can go straight on
                // Foreground, Background or BorderBrush. The PrimaryText and SecondaryText
                // parameters read keys that carry a Color prefix.
                case "PrimaryText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"]);
                case "SecondaryText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSecondaryText"]);
                case "ColorBorder1":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder1"]);
                case "ColorBorder2":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder2"]);
                case "ColorBorder3":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorder3"]);
                case "ColorToggleSwitchTextOn":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchTextOn"]);
                case "ColorToggleSwitchTextOff":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorToggleSwitchTextOff"]);
                case "ColorHelpFlyover":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpFlyover"]);
                case "ColorHelpPopupTitle":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupTitle"]);
                case "ColorHelpPopupTitleBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorHelpPopupTitleBorder"]);
                case "ColorMiscText1":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscText1"]);
                case "ColorMiscBorderBright":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMiscBorderBright"]);
                case "ColorFontLauncherMsg":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFontLauncherMsg"]);

                // The partition, format and formatter background keys are also returned as
                // brushes. A binding on a GradientStop must use the Color keys above, not these.
                case "ColorSrcPartitionBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSrcPartitionBackground"]);
                case "ColorSrcFormatBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorSrcFormatBackground"]);
                case "ColorTrgPartitionBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorTrgPartitionBackground"]);
                case "ColorTrgFormatBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorTrgFormatBackground"]);
                case "ColorFormatterSrcInnerBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterSrcInnerBackground"]);
                case "ColorFormatterTrgInnerBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterTrgInnerBackground"]);
                case "ColorLicenseAgreeTopText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorLicenseAgreeTopText"]);
                case "ColorBorderLauncher":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorBorderLauncher"]);
                // The flash progress stage, four progress steps and progress background each get
                // their own brush key. A change to the number of steps means adding both a map
                // entry and a case here.
                case "ColorFlashAdkStage":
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
                // The options panel, used-space and monitor item colors follow the same Brush
                // pattern.
                case "ColorOptionsBackground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsBackground"]);
                case "ColorOptionsTitleBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsTitleBorder"]);
                case "ColorOptionsBorder":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorOptionsBorder"]);
                case "ColorFormatterUsedSpaceText":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterUsedSpaceText"]);
                case "ColorFormatterUsedSpaceRect":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatterUsedSpaceRect"]);
                case "ColorMonitorItemForeground":
                    return (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMonitorItemForeground"]);

                // The offsets are parsed with InvariantCulture, so a stored "0.35" always becomes
                // 0.35. A culture that uses a comma as its decimal separator would read the dot as
                // a group separator and give 35. These two cases return a double even though they
                // sit in a color converter.
                case "ColorHelpPopupGradientOffset1":
                    return System.Convert.ToDouble(SkinSettingsAccess.resourceMap["ColorHelpPopupGradientOffset1"], System.Globalization.CultureInfo.InvariantCulture);
                case "ColorHelpPopupGradientOffset2":
                    return System.Convert.ToDouble(SkinSettingsAccess.resourceMap["ColorHelpPopupGradientOffset2"], System.Globalization.CultureInfo.InvariantCulture);

                // The large logo is picked by the first true BackupConfig flag, checked in the
                // fixed order of this chain. If several flags are set, the earlier one wins, and
                // with none set the final image is returned. Each call creates a BitmapImage from
                // a pack URI inside the AppImages assembly.
                case "ImageLogoLarge":
                    // Software detection
                    if (BackupConfig.Instance.ConfigProfessionalSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/Logo.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigExpressSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExpress.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigExecutiveSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExecutive.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigCloningSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigSystemAnalyzer)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoAnalyzer.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigFlashInstallerSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoFlashInstaller.png", UriKind.Absolute));
                    else
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoSurvival.png", UriKind.Absolute));

                // The small logo uses the same first-match chain, with an extra
                // ConfigSecureBootSoftware check placed after the cloning flag. With only that
                // flag set, the small logo comes from that branch while the large logo falls to
                // its final image.
                case "ImageLogoSmall":
                    // Software detection
                    if (BackupConfig.Instance.ConfigProfessionalSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/Logo-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigExpressSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExpress-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigExecutiveSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoExecutive-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigCloningSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigSecureBootSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoTransfer-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigSystemAnalyzer)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoAnalyzer-small.png", UriKind.Absolute));
                    else if (BackupConfig.Instance.ConfigFlashInstallerSoftware)
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoFlashInstaller-small.png", UriKind.Absolute));
                    else
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/LogoSurvival-small.png", UriKind.Absolute));
            }

            // Any parameter that matches no case, including null or a misspelled key, ends here
            // and gets the ColorMainGradient1 Color. A wrong key therefore gives a Color, even on
            // a Brush target, rather than an exception from the switch.
            return (Color)ColorConverter.ConvertFromString(SkinSettingsAccess.resourceMap["ColorMainGradient1"]);
        }

        /// <summary>
        /// Nothing can be written back to the source, so any binding that tries to push a value
        /// back through this converter raises NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// Selected TextBlock to change color to primary color.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
    public class TextBlockToColorConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Returns a Brush parsed from the ColorSecondaryText entry, whatever the bound value is.
        /// The parameter is cast to string first, so a non-string parameter throws
        /// InvalidCastException before any brush is built.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string line = string.Empty;
            string enabled = (string)parameter;

            if (enabled == "1")
                return (Brush)new BrushConverter().ConvertFromString(line = SkinSettingsAccess.resourceMap["ColorSecondaryText"]);
            else
                return (Brush)new BrushConverter().ConvertFromString(line = SkinSettingsAccess.resourceMap["ColorSecondaryText"]);
        }

        /// <summary>
        /// This converter only supports one-way use, because a write-back raises
        /// NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// Converts a parameter to a gradient offset.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
    public class GradientToOffsetConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Returns a gradient stop offset as a boxed double, read from one of the five
        /// PointMainGradientOffset keys. The starting 0 is never returned, because every branch of
        /// the switch assigns offset from the map.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double offset = 0;
            string point = (string)parameter;

            // Each valid parameter is also its own map key. If "PointMainGradientOffset3" maps to
            // "0.5", the result is 0.5. InvariantCulture keeps the dot as the decimal separator on
            // every system.
            switch (point)
            {
                case "PointMainGradientOffset1":
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset2":
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset2"], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset3":
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset3"], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset4":
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset4"], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset5":
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset5"], System.Globalization.CultureInfo.InvariantCulture);
                    break;

                // A null, unknown or misspelled parameter gets the first offset. A typo in XAML
                // then silently shows the first stop's position instead of throwing.
                default:
                    offset = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], System.Globalization.CultureInfo.InvariantCulture);
                    break;
            }

            // The double goes back boxed as an object, as IValueConverter requires. Its type must
            // match a double property such as GradientStop.Offset.
            return offset;
        }

        /// <summary>
        /// Offsets cannot be pushed back to the skin map, so write-back throws
        /// NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// Converts a parameter to a gradient point.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Parses a stored point string into a System.Windows.Point, for example for a gradient's
        /// start or end point. The parameter picks the start or end key, and the bound value is
        /// ignored.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string line = string.Empty, point = (string)parameter;

            switch (point)
            {
                case "PointMainGradientStart":
                    // The regex removes braces, ASCII letters and equals signs, and the result is
                    // then split on commas. "{X=0.5,Y=1}" becomes "0.5,1", then ["0.5", "1"], then
                    // Point(0.5, 1), while a plain "0,0.5" passes through unchanged. Fewer than
                    // two parts throw IndexOutOfRangeException at index 1, and extra parts are
                    // ignored. Exponent notation loses its E and then fails to parse.
                    string[] stringArrayPointAbsoluteStart = System.Text.RegularExpressions.Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "").Split(',');

                    return new Point(System.Convert.ToDouble(stringArrayPointAbsoluteStart[0], System.Globalization.CultureInfo.InvariantCulture),
                            System.Convert.ToDouble(stringArrayPointAbsoluteStart[1], System.Globalization.CultureInfo.InvariantCulture));

                // The end point goes through the same strip, split and invariant parse, reading
                // the PointMainGradientEnd entry.
                case "PointMainGradientEnd":
                    string[] stringArrayPointAbsoluteEnd = System.Text.RegularExpressions.Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[\\{\\}a-zA-Z=]", "").Split(',');

                    return new Point(System.Convert.ToDouble(stringArrayPointAbsoluteEnd[0], System.Globalization.CultureInfo.InvariantCulture),
                            System.Convert.ToDouble(stringArrayPointAbsoluteEnd[1], System.Globalization.CultureInfo.InvariantCulture));

                // A null or unknown parameter falls back to the start point. A misspelled end key
                // therefore gives a start equal to the end.
                default:
                    string[] stringArrayPointStart = System.Text.RegularExpressions.Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "").Split(',');

                    return new Point(System.Convert.ToDouble(stringArrayPointStart[0], System.Globalization.CultureInfo.InvariantCulture),
                            System.Convert.ToDouble(stringArrayPointStart[1], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Points are read-only here, so write-back throws NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
